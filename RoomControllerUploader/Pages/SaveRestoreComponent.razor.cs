/*
 * Renders a card where the user picks backup categories, then either saves the single selected
 * device's contract to an .fmb file or restores such a file onto every selected device. Bus events
 * about devices, COM port selection and upgrades call UpdateControls, which reloads the category
 * list and enables or disables the controls. Saving pulls the contract from the device through
 * callbacks that drive a progress bar and a failure list in the save modal, then writes the result
 * stamped with BACKUP_VERSION. Restoring loads the file and checks its version, opens a modal with
 * one RestoreComponent per selected device, and publishes the contract on the bus. The restore
 * modal can close once every device has sent RestoreCompleted.
 */
using BlazorStrap;
using BlazorStrap.Shared.Components.Modal;
using BlazorStrap.V5;
using CSharpFunctionalExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using RoomControllerUploader.Code;
using RoomControllerUploader.Shared;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Utils.Collections;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RoomControllerUploader.Pages
{
    public class SaveRestoreComponent : BaseComponent
    {
        [Inject] private ILogger _logger { get; set; }
        [Inject] private IVLB_Protocol _protocol { get; set; }

        /// <summary>
        /// Both modal references are set by AddComponentReferenceCapture during rendering, so the
        /// actions that show or hide them run only after the first render.
        /// </summary>
        private BSModal _modalRestore;
        private BSModal _modalSave;
        private Progress _progressSave;
        /// <summary>
        /// Progress counters shown as "current / total" in the save modal; the progress callback of
        /// the device pull updates them.
        /// </summary>
        private int _progressSaveTotal;
        private int _progressSaveCurrent;
        /// <summary>
        /// One "Id-name" entry per database point that failed to save, listed in the save modal; it
        /// is replaced when a save starts and cleared when the save modal closes.
        /// </summary>
        private List<string> _saveFailDbPoints = new List<string>();

        /// <summary>
        /// Copy of the selection taken when a restore starts, so later selection changes do not
        /// alter the RestoreComponents already shown in the modal.
        /// </summary>
        private List<DeviceContext> _deviceContexts = new List<DeviceContext>();

        /// <summary>
        /// Written into every saved contract and required to match exactly when a backup is
        /// restored; a file with any other ApiVersion is rejected with a toast.
        /// </summary>
        private const int BACKUP_VERSION = 1;

        private Dictionary<string, string> _categories;
        /// <summary>
        /// Starts true and stays true until UpdateControls sees at least one selected device; a
        /// running save also sets it until the pull completes.
        /// </summary>
        private bool _controlsDisabled = true;
        /// <summary>
        /// Gates the restore modal content; it is cleared at the start of each restore so the
        /// RestoreComponents from the previous run are removed before a new file is chosen.
        /// </summary>
        private bool _readyToUpload = false;
        /// <summary>
        /// Shared by both modals, because their footers use the same close button builder; set only
        /// when a save finishes or every device has finished restoring, and reset by each close.
        /// </summary>
        private bool _canCloseModal = false;
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Per-device completion flags for the current restore; all start false and
        /// EventOnRestoreCompleted sets them to true.
        /// </summary>
        private Dictionary<DeviceContext, bool> _completedDeviceContexts;
        /// <summary>
        /// Holds only checked categories, because OnCategoryChangedAction removes an entry once it
        /// is unchecked; its Count therefore drives the select-all box and the CanSave and
        /// CanRestore checks.
        /// </summary>
        private INullValueDictionary<string, bool?> _categoriesPreference = new NullValueDictionary<string, bool?>();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so Blazor can diff the tree; the loop below
            // reuses 37 to 57 for every category row.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card save-restore");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-title");
            builder.OpenElement(4, "h5");
            builder.AddContent(5, Localizer.GetString("IDS_SAVE_RESTORE_GROUP").Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "card-body d-flex flex-column scroll");
            builder.AddAttribute(8, "style", "margin: 0;");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "row flex-fill scroll");
            // The list is built only after UpdateControls has loaded categories from the loader
            // contract; while it is null, only the title and buttons render.
            if (_categories != null)
            {
                builder.OpenElement(11, "ul");
                builder.AddAttribute(12, "class", "list-group col-12");
                builder.OpenElement(13, "li");
                builder.AddAttribute(14, "class", "list-group-item");
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "input-group");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "custom-checkbox");
                builder.AddAttribute(19, "disabled", _controlsDisabled);
                builder.OpenElement(20, "input");
                builder.AddAttribute(21, "id", "backup-select-all");
                builder.AddAttribute(22, "type", "checkbox");
                builder.AddAttribute(23, "class", "form-check-input");
                // Select-all shows checked only when every category has a preference entry.
                // Example: 5 categories with 5 checked entries shows it checked, and with 4
                // entries it shows unchecked.
                builder.AddAttribute(24, "checked", _categories.Count == _categoriesPreference.Count);
                builder.AddAttribute(25, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this,
                        (ChangeEventArgs args) => OnSelectAllAction((bool)args.Value)));
                builder.AddAttribute(26, "disabled", _controlsDisabled);
                builder.CloseElement();
                builder.AddContent(27, " ");
                builder.OpenElement(28, "label");
                builder.AddAttribute(29, "for", "backup-select-all");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddContent(30, " ");
                builder.OpenElement(31, "label");
                builder.AddAttribute(32, "for", "backup-select-all");
                builder.AddAttribute(33, "class", "form-control");
                builder.AddContent(34, Localizer.GetString("IDS_SAVE_RESTOR_SELECT_ALL").Value);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(35, "ul");
                builder.AddAttribute(36, "class", "list-group col-12 items flex-fill");
                // Each key builds a unique input id, "backup-" plus the key, so both labels of a
                // row target their own checkbox; the value is the displayed text.
                foreach (var item in _categories)
                {
                    var disabledClass = HtmlExtensions.CssClass(_controlsDisabled, "disabled", null);
                    var inputId = "backup-" + item.Key;

                    builder.OpenElement(37, "li");
                    builder.AddAttribute(38, "class", "list-group-item " + disabledClass);
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "input-group " + disabledClass);
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "custom-checkbox");
                    builder.OpenElement(43, "input");
                    builder.AddAttribute(44, "id", inputId);
                    builder.AddAttribute(45, "type", "checkbox");
                    builder.AddAttribute(46, "class", "form-check-input");
                    builder.AddAttribute(47, "onchange",
                        EventCallback.Factory.Create<ChangeEventArgs>(this,
                            (ChangeEventArgs args) => OnCategoryChangedAction(item.Key, (bool)args.Value)));
                    // GetValueOrDefault maps a null preference to false, so a category with no
                    // entry renders unchecked.
                    builder.AddAttribute(48, "checked", _categoriesPreference[item.Key].GetValueOrDefault());
                    builder.AddAttribute(49, "disabled", _controlsDisabled);
                    builder.CloseElement();
                    builder.AddContent(50, " ");
                    builder.OpenElement(51, "label");
                    builder.AddAttribute(52, "for", inputId);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddContent(53, " ");
                    builder.OpenElement(54, "label");
                    builder.AddAttribute(55, "for", inputId);
                    builder.AddAttribute(56, "class", "form-control");
                    builder.AddContent(57, item.Value);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "card-footer buttons");
            builder.OpenElement(60, "button");
            builder.AddAttribute(61, "type", "button");
            builder.AddAttribute(62, "class", "btn btn-primary save");
            builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveAction));
            // Save also needs at least one checked category and a device from
            // SingleOnlyDeviceContext; restore, below, needs checked categories and any selected
            // devices.
            builder.AddAttribute(64, "disabled", !CanSave || _controlsDisabled);
            builder.AddContent(65, Localizer.GetString("IDS_SAVE_RESTORE_BUTTON_SAVE").Value);
            builder.CloseElement();
            builder.AddContent(66, " ");
            builder.OpenElement(67, "button");
            builder.AddAttribute(68, "type", "button");
            builder.AddAttribute(69, "class", "btn btn-primary restore");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestoreAction));
            builder.AddAttribute(71, "disabled", !CanRestore || _controlsDisabled);
            builder.AddContent(72, Localizer.GetString("IDS_SAVE_RESTORE_BUTTON_RESTORE").Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Both modals use a static backdrop and no header close button, so the footer Close
            // button, enabled through _canCloseModal, is the way to dismiss them.
            builder.OpenComponent<BSModal>(73);
            builder.AddAttribute(74, "IsCentered", true);
            builder.AddAttribute(75, "HasCloseButton", false);
            builder.AddAttribute(76, "AllowScroll", false);
            builder.AddAttribute(77, "IsStaticBackdrop", true);
            builder.AddAttribute(78, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(0, "span");
                header.AddContent(1, Localizer.GetString("IDS_SAVE_RESTORE_WINDOW_RESTORE_NOTICE").Value);
                header.CloseElement();
            }));
            // One RestoreComponent is rendered per device in the snapshot list, and only once a
            // backup has been loaded and accepted.
            builder.AddAttribute(79, "Content", (RenderFragment<BSModalBase>)(modal => content =>
            {
                if (_readyToUpload)
                {
                    foreach (DeviceContext deviceContext in _deviceContexts)
                    {
                        content.OpenComponent<RestoreComponent>(0);
                        content.AddAttribute(1, "DeviceContext", deviceContext);
                        content.CloseComponent();
                    }
                }
            }));
            builder.AddAttribute(80, "Footer",
                (RenderFragment<BSModalBase>)(modal => footer => BuildCloseButton(footer, CloseRestoreModal)));
            builder.AddComponentReferenceCapture(81, value => _modalRestore = (BSModal)value);
            builder.CloseComponent();

            builder.OpenComponent<BSModal>(82);
            builder.AddAttribute(83, "IsCentered", true);
            builder.AddAttribute(84, "HasCloseButton", false);
            builder.AddAttribute(85, "AllowScroll", false);
            builder.AddAttribute(86, "IsStaticBackdrop", true);
            builder.AddAttribute(87, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(0, "span");
                header.AddContent(1, Localizer.GetString("IDS_SAVE_RESTORE_WINDOW_SAVE_NOTICE").Value);
                header.CloseElement();
            }));
            builder.AddAttribute(88, "Content", (RenderFragment<BSModalBase>)(modal => BuildSaveModalContent));
            builder.AddAttribute(89, "Footer",
                (RenderFragment<BSModalBase>)(modal => footer => BuildCloseButton(footer, CloseSaveModal)));
            builder.AddComponentReferenceCapture(90, value => _modalSave = (BSModal)value);
            builder.CloseComponent();
        }

        private void BuildSaveModalContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header d-flex");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "port");
            // If no single device context exists, the null-conditional chain yields null and the
            // header shows just "COM".
            builder.AddContent(6, "COM" + Manager.SingleOnlyDeviceContext?.SerialPortComm.Port);
            builder.CloseElement();
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "upload-progress");
            builder.OpenComponent<Progress>(9);
            builder.AddComponentReferenceCapture(10, value => _progressSave = (Progress)value);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card-body");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "propertyCount");
            builder.AddContent(15, _progressSaveCurrent);
            builder.AddContent(16, " / ");
            builder.AddContent(17, _progressSaveTotal);
            builder.CloseElement();
            builder.AddContent(18, " ");
            builder.OpenElement(19, "div");
            // The failure line is hidden with displayNone while no point has failed.
            builder.AddAttribute(20, "class",
                "propertyFailure " + (IEnumerableExtensions.IsEmpty(_saveFailDbPoints) ? "displayNone" : string.Empty));
            builder.AddContent(21, "Failures: ");
            builder.AddContent(22, _saveFailDbPoints.Count);
            builder.AddContent(23, " : ");
            builder.AddContent(24, string.Join(", ", _saveFailDbPoints));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildCloseButton(RenderTreeBuilder builder, Func<Task> onClose)
        {
            builder.OpenComponent<BSButton>(0);
            // The button stays disabled until the running save or restore sets _canCloseModal.
            builder.AddAttribute(1, "IsDisabled", !_canCloseModal);
            builder.AddAttribute(2, "Color", BSColor.Secondary);
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, onClose));
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(child =>
                child.AddContent(0, Localizer.GetString("IDS_BUTTON_CLOSE").Value)));
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            // Each handler below re-reads the manager state and re-renders, so the card follows
            // selection and device changes; restore completions are counted through
            // EventOnRestoreCompleted.
            SubscriptionTokens.AddMany(
                    GlobalEventBus.SubscribeAsync<DevicesChanged>(EventBusOnDevicesChanged),
                    GlobalEventBus.SubscribeAsync<UpgradeUpdateChangedEvent>(EventBusOnUpgradeUpdateChanged),
                    GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
                    GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
                    GlobalEventBus.SubscribeAsync<RestoreCompleted>(EventOnRestoreCompleted)
                );

            base.OnInitialized();
        }

        private void UpdateControls()
        {
            // Clearing first empties the shown list whenever the contract or the selection is
            // missing, since the reload below runs only when both exist.
            _categories?.Clear();
            if (Manager.Loader?.Contract != null && Manager.SelectedDeviceContexts.Count > 0)
            {
                _categories = Manager.Loader.Contract
                    .GetCategories(Language);
            }

            // Controls are enabled as soon as any device is selected, even though saving itself
            // also needs a single device through CanSave.
            _controlsDisabled = Manager.SelectedDeviceContexts.Count == 0;
        }

        private async Task EventBusOnUpgradeUpdateChanged(UpgradeUpdateChangedEvent evt)
        {
            UpdateControls();
            await StateHasChangedAsync();
        }

        private async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt)
        {
            UpdateControls();
            await StateHasChangedAsync();
        }

        private async Task EventBusOnDevicesChanged(DevicesChanged e)
        {
            UpdateControls();
            await StateHasChangedAsync();
        }

        private async Task OnSaveAction()
        {
            // Save works on one device only; without a single device context the click does
            // nothing.
            DeviceContext deviceContext = Manager.SingleOnlyDeviceContext;
            if (deviceContext is null)
            {
                return;
            }

            // The overwrite prompt lets the user confirm an existing name; that file is kept
            // further down under a renamed copy rather than truncated.
            var filepath = WinUI.FileDialogs.Save(
                Localizer.GetString("IDS_SAVE_RESTORE_FILE_TITLE"),
                new Dictionary<string, string>
                {
                    [Localizer.GetString("IDS_SAVE_RESTORE_FILTERSPEC")] = "*.fmb"
                },
                Configuration.BackupRestore.LastDirectory,
                "fmb",
                WinUI.FileDialogFlags.OFN_OVERWRITEPROMPT
            );
            // A cancelled dialog ends the save before any state changes or the modal opens.
            if (!filepath.IsSuccess)
            {
                return;
            }

            // Counters, the failure list and the progress bar are reset before the modal shows, so
            // no figures from an earlier save appear.
            _progressSaveCurrent = 0;
            _progressSaveTotal = 0;
            _saveFailDbPoints = new List<string>();
            await _progressSave.SetPercent(0);
            await _progressSave.SetSuccess(null);
            await _modalSave.ShowAsync();
            // Closing and the card controls stay locked until the completion callback of the pull
            // unlocks them.
            _canCloseModal = false;
            _controlsDisabled = true;
            UploaderContract contract = Manager.Loader.Contract;

            UploaderContractSaveRestore savedContract = await deviceContext.PullThermostatContract(
                Configuration,
                _protocol,
                (context, count) =>
                {
                    // Start callback: records in the history how many points the pull will read
                    // for this port.
                    GlobalEventBus.Publish(new HistoryEvent(HistoryEvenSeverity.Info, "IDS_SAVE_RESTORE_SAVE_START", context.Port,
                        count));
                },
                async (context, current, of) =>
                {
                    _progressSaveCurrent = current;
                    _progressSaveTotal = of;
                    // Integer arithmetic yields the whole percent. Example: current 3 of 8 gives
                    // 300 / 8 = 37, then 3700 / 100 = 37.
                    await _progressSave.SetPercent(current * 100 / of * 100 / 100);
                    await StateHasChangedAsync();
                },
                (context, point, status, requestData) =>
                {
                    // Error callback: the request is logged both as hex and as UTF-8 text, then
                    // the point is added to the failure list and to the history as SAVE_ plus the
                    // status.
                    _logger.Error(
                        $"SAVE contract error: {status} com{context.Port} DBPointID:{point.Id} request:{requestData.ToHex()} requestLiteral: {Encoding.UTF8.GetString(requestData)}");
                    // The point id is parsed from hex into a VLB_DB_ID; when parsing yields no
                    // value, the entry keeps only the raw id followed by a dash.
                    var pointId = point.Id.FromHexStringValue<VLB_DB_ID, ushort>();
                    string pointIdStr = pointId.HasValue ? pointId.ToString() : string.Empty;

                    _saveFailDbPoints.Add($"{point.Id}-{pointIdStr}");
                    GlobalEventBus.Publish(new HistoryEvent(HistoryEvenSeverity.Error, $"SAVE_{status}", context.Port,
                        point.Id)
                    );
                },
                async (context, e) =>
                {
                    // Completion callback: the bar goes back to zero and its success state shows
                    // the pull result, then the card controls and the close button are unlocked.
                    await _progressSave.SetPercent(0);
                    await _progressSave.SetSuccess(e.IsSuccess);
                    _controlsDisabled = false;
                    _canCloseModal = true;
                    StateHasChanged();
                }
            );
            // Stamped so that OnRestoreAction will accept this file, since it rejects any other
            // ApiVersion.
            savedContract.ApiVersion = BACKUP_VERSION;

            // An existing file is kept by moving it to a name with the current tick count inserted
            // before the extension. Example: backup.fmb becomes backup.<ticks>.fmb, and the new
            // backup.fmb is then created.
            if (File.Exists(filepath.Value))
            {
                var fileInfo = new FileInfo(filepath.Value);
                File.Move(fileInfo.FullName,
                    $"{fileInfo.FullName.Substring(0, fileInfo.FullName.LastIndexOf(fileInfo.Extension))}.{DateTime.Now.Ticks}{fileInfo.Extension}");
            }

            await savedContract.Save(File.OpenWrite(filepath.Value));
        }

        private async Task CloseSaveModal()
        {
            // The flag is reset before hiding so the next save or restore starts with the button
            // locked.
            _canCloseModal = false;
            await _modalSave.HideAsync();
            // Failures are cleared only after the modal is hidden, so the list stays visible until
            // the user closes it.
            _saveFailDbPoints.Clear();
        }

        private async Task CloseRestoreModal()
        {
            _canCloseModal = false;
            await _modalRestore.HideAsync();
        }

        private async Task EventOnRestoreCompleted(RestoreCompleted evt)
        {
            // Marks the reporting device as finished; the dictionary was filled with every
            // selected device set to false when the restore started.
            _completedDeviceContexts[evt.DeviceContext] = true;

            // The restore can finish only when no flag is still false. Example: with three devices
            // and two reports, the modal re-renders but stays locked.
            var canFinish = _completedDeviceContexts.Any(x => x.Value == false) == false;
            if (!canFinish)
            {
                await StateHasChangedAsync();
                return;
            }

            _canCloseModal = true;
            await StateHasChangedAsync();
        }

        private async Task OnRestoreAction()
        {
            // The flag is cleared and a render requested first, so the previous restore's
            // components disappear before the open dialog appears.
            _readyToUpload = false;
            await StateHasChangedAsync();

            var filepath = WinUI.FileDialogs.Open(
                Localizer.GetString("IDS_SAVE_RESTORE_FILE_TITLE"),
                new Dictionary<string, string>
                {
                    [Localizer.GetString("IDS_SAVE_RESTORE_FILTERSPEC")] = "*.fmb"
                },
                Configuration.BackupRestore.LastDirectory,
                "fmb",
                WinUI.FileDialogFlags.OFN_FILEMUSTEXIST
            );
            if (!filepath.IsSuccess)
            {
                return;
            }


            // Only a chosen file updates the remembered directory, so the next save or restore
            // dialog opens there.
            Configuration.BackupRestore.LastDirectory = new FileInfo(filepath.Value).DirectoryName;
            Result<UploaderContractSaveRestore, TelroFenException> loadResult =
                await UploaderContractSaveRestore.Create(File.Open(filepath.Value, FileMode.Open));

            // A file that fails to load or carries a different ApiVersion is refused with a toast,
            // and no modal opens.
            if (!loadResult.IsSuccess || loadResult.Value.ApiVersion != BACKUP_VERSION)
            {
                DisplayToast("IDS_SAVE_RESTORE_MSG_CANT_USE_BACKUP", BSColor.Danger);
                return;
            }

            UploaderContractSaveRestore restoredContract = loadResult.Value;

            // Set before the modal is shown, so its content renders the RestoreComponents for the
            // snapshot below.
            _readyToUpload = true;

            // Completion flags and the device list are both taken from the same selection, so each
            // listed device has exactly one flag to set.
            _completedDeviceContexts = Manager.SelectedDeviceContexts.ToDictionary(x => x, x => false);
            _deviceContexts = new List<DeviceContext>(Manager.SelectedDeviceContexts);

            await _modalRestore.ShowAsync();

            // A fresh token source is created for each restore and its token travels with the
            // contract in the published event.
            _cancellationToken = new CancellationTokenSource();

            GlobalEventBus.Publish(RestoreCanStartEvent.Create(restoredContract, _cancellationToken.Token));

            return;
        }

        private void OnSelectAllAction(bool isChecked)
        {
            // Select-all applies the same state to each category through OnCategoryChangedAction,
            // so checking adds every key and unchecking removes them all.
            _categories.ForEach(c => { OnCategoryChangedAction(c.Key, isChecked); });
        }

        private void OnCategoryChangedAction(string key, bool isChecked)
        {
            // Each change is saved into the preferences first; an unchecked key is then removed,
            // so that the dictionary keeps only checked categories.
            _categoriesPreference[key] = isChecked;

            _categoriesPreference.Keys.ForEach(k =>
            {
                bool? remove = !_categoriesPreference[key];

                if (remove ?? false)
                {
                    _categoriesPreference.Remove(key);
                }
            });

            // The keys of the checked categories are copied into the configuration.
            Configuration.BackupRestore.Categories = _categoriesPreference.Select(i => i.Key);
        }

        /// <summary>
        /// Both buttons need at least one checked category; save also needs a single device
        /// context, and restore needs one or more selected devices.
        /// </summary>
        private bool CanSave => _categoriesPreference.Count > 0 && Manager.SingleOnlyDeviceContext != null;
        private bool CanRestore => _categoriesPreference.Count > 0 && Manager.SelectedDeviceContexts.Count > 0;
    }
}
