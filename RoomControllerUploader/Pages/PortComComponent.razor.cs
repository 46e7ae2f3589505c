/*
 * Renders the thermostat list for connected serial ports and manages which devices are selected
 * for later operations. Devices from Manager.AllDeviceContexts are grouped by model and platform
 * into _groupedDevices, and each group is drawn as a card with a select-all checkbox and one row
 * per port. Every checkbox change passes through SelectedDeviceIsCompatible, so all selected
 * devices share one model and platform, and each change is announced on the global event bus.
 * Event-bus notifications about devices, upgrades, firmware versions and resets rebuild the list
 * or refresh the header message. A modal built into the same render tree collects Wi-Fi user
 * credentials and runs ExtractWifiConfig for one device.
 */
using BlazorStrap;
using BlazorStrap.Shared.Components.Modal;
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TelroFen.Lib;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using System.Collections.ObjectModel;
using System.Linq.Expressions;
using RoomControllerUploader.Code;
using RoomControllerUploader.Code.Constants;

namespace RoomControllerUploader.Pages
{
    public class PortComComponent : BaseComponent
    {
        #region Parameters

        /// <summary>
        /// When true, only platforms listed in CONFIGURATOR_ALLOWED_PLATFORM can be selected, and
        /// firmware highlighting is turned off.
        /// </summary>
        [Parameter]
        public bool OnlyConfiguratorDevices { get; set; }
        #endregion

        #region Dependency Injection
        [Inject]
        private ThermostatModels ThermostatModels { get; set; } = null!;
        #endregion

        #region Properties
        /// <summary>
        /// Rebuilt from scratch by SetGroupedDevice. It holds one entry per distinct model and
        /// platform pair, in platform order.
        /// </summary>
        private ObservableCollection<GroupedDevice> _groupedDevices = new ObservableCollection<GroupedDevice>();
        /// <summary>
        /// Set from FirmwareUpdateVersionChanged, already passed through ExtractLongVersion and
        /// trimmed, so GetFirmwareVersionBackgroundClass compares like with like.
        /// </summary>
        private string _currentFirmwareUpdateVersion = string.Empty;
        private string _currentPackageFirmwareUpdateVersion = string.Empty;
        /// <summary>
        /// Header text from ShowThermostatMessage, which reports how many thermostats are selected
        /// or prompts the user to pick one.
        /// </summary>
        private string _messageText = string.Empty;
        /// <summary>
        /// Running row counter used to build unique details ids. ShouldRender resets it, and
        /// RenderDeviceGroup increments it once per device.
        /// </summary>
        private int _itemIndex;
        /// <summary>
        /// True while a non-empty list is being cleared and refilled. It keeps the "please wait"
        /// spinner from flashing during that gap.
        /// </summary>
        private bool _renderingList;
        /// <summary>
        /// Assigned by the component reference capture in RenderUserAuthenticationModal. It is only
        /// usable after the first render.
        /// </summary>
        private BSModal _modalUserAuthenticationUpload = null!;
        /// <summary>
        /// Device whose Wi-Fi credentials the modal is editing. While it is null, the modal content
        /// renders nothing.
        /// </summary>
        private DeviceContext? _selectedDeviceContext;
        #endregion

        protected override async Task OnInitializedAsync()
        {
            // Two handlers each are registered for DevicesChanged and UIValueChangedEvent. One of
            // each pair rebuilds or resets the list, and the other only refreshes the header
            // message.
            SubscriptionTokens.AddMany(new[]
            {
                GlobalEventBus.SubscribeAsync<FirmwareUpdateVersionChanged>(EventFirmwareUpdateVersionChanged),
                GlobalEventBus.SubscribeAsync<DevicesChanged>(EventBusOnDevicesChanged),
                GlobalEventBus.SubscribeAsync<UpgradeUpdateChangedEvent>(EventBusOnUpgradeUpdateChanged),
                GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(OnUiValueChanged),
                GlobalEventBus.SubscribeAsync<DevicesChanged>(async evt => await ShowThermostatMessage(evt.Selected.Count())),
                GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(async evt => await ShowThermostatMessage(evt.SelectedDeviceContexts.Count())),
                GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(async evt =>
                {
                    // Only a Reset recounts the selection. Other UI value changes leave the
                    // message as it is.
                    if (evt.Value == UIValueChangedEvent.UIValueChangedValue.Reset)
                    {
                        await ShowThermostatMessage(Manager.SelectedDeviceContexts.Count);
                    }
                }),
            });
            // The modal starts with enabled buttons and no error, because it is created once and
            // reused for every device.
            _modalButtonsDisabled = false;
            _modalError = false;
            // The list is built before the first message is computed, so the initial render
            // already shows the devices.
            await SetGroupedDevice();
            await base.OnInitializedAsync();
            await ShowThermostatMessage(Manager.SelectedDeviceContexts.Count);
        }

        /// <summary>
        /// Builds the header text from the selection count. For example, 1 gives "1 " plus the
        /// singular text, 3 gives "3 " plus the plural text, and 0 or any negative count gives the
        /// select prompt.
        /// </summary>
        private async Task ShowThermostatMessage(int count)
        {
            if (count > 0)
            {
                if (count == 1)
                {
                    _messageText = $"{count} {Localizer.GetString("IDS_SELECTED_THERMOSTAT")}";
                }
                else
                {
                    _messageText = $"{count} {Localizer.GetString("IDS_SELECTED_THERMOSTATS")}";
                }
            }
            else
            {
                _messageText = Localizer.GetString("IDS_SELECT_THERMOSTAT");
            }

            // InvokeAsync runs the re-render through the component's dispatcher, so this method
            // can be called from any event-bus callback.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A Reset (published by UnselectPort, among others) rebuilds the grouped list. Other
        /// values are ignored here.
        /// </summary>
        private async Task OnUiValueChanged(UIValueChangedEvent arg)
        {
            if (arg.Value == UIValueChangedEvent.UIValueChangedValue.Reset)
            {
                await SetGroupedDevice();
            }
        }

        /// <summary>
        /// Stores both the update version and the package version in normalised form. The rows then
        /// highlight firmware that matches neither.
        /// </summary>
        private async Task EventFirmwareUpdateVersionChanged(FirmwareUpdateVersionChanged e)
        {
            _currentFirmwareUpdateVersion = e.Version.ExtractLongVersion().Trim();
            _currentPackageFirmwareUpdateVersion = e.PackageVersion.ExtractLongVersion().Trim();
            await StateHasChangedAsync();
        }

        /// <summary>
        /// Returns the CSS class for a firmware field. It gives no class when in configurator mode
        /// or when no update version is known, an error class when the firmware is blank or matches
        /// neither version, and an ok class otherwise. For example, with versions "1.2.3" and
        /// "1.2.4", a firmware value of " 1.2.4 " trims to a match and is ok, while "1.2.0" is an
        /// error.
        /// </summary>
        private string GetFirmwareVersionBackgroundClass(string firmwareVersion) 
        {
            if (OnlyConfiguratorDevices)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(_currentFirmwareUpdateVersion) && string.IsNullOrWhiteSpace(_currentPackageFirmwareUpdateVersion))
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(firmwareVersion))
            {
                return "firmwareVersionError";
            }

            // Only the device value is trimmed here. ExtractLongVersion is applied to the stored
            // versions, not to the device firmware.
            if (_currentFirmwareUpdateVersion != firmwareVersion.Trim() && _currentPackageFirmwareUpdateVersion != firmwareVersion.Trim())
            {
                return "firmwareVersionError";
            }

            return "firmwareVersionOk";
        }

        /// <summary>
        /// A missing device or thermostat falls back to an empty platform string and goes through
        /// the string overload.
        /// </summary>
        private bool IsDeviceSelectable(DeviceContext? deviceContext)
        {
            return IsDeviceSelectable(deviceContext?.Thermostat?.Platform ?? string.Empty);
        }

        private bool IsDeviceSelectable(string platform)
        {
            // Converts the platform text to a number with TryToInt and passes 0 as its argument.
            return IsDeviceSelectable(platform.TryToInt(0));
        }

        private bool IsDeviceSelectable(int platform)
        {
            // Outside configurator mode every platform is selectable.
            if (!OnlyConfiguratorDevices)
            {
                return true;
            }

            return Code.Constants.Configuration.CONFIGURATOR_ALLOWED_PLATFORM.Contains(platform);
        }

        /// <summary>
        /// Rebuilds _groupedDevices from Manager.AllDeviceContexts unless a select-all batch is
        /// running, and always recomputes the current selected group afterwards. With forceRefresh,
        /// the list is first rendered empty and the thread yields. The groups are then re-added and
        /// each one is forced to update, so the UI drops the old rows completely.
        /// </summary>
        private async Task SetGroupedDevice(bool forceRefresh = false)
        {
            // During OnPortSelectAllAction the list is left alone. Rebuilding it while devices are
            // being selected one by one would replace the groups the batch is working through.
            if (!_batchSelect)
            {
                _renderingList = _groupedDevices.Count > 0;

                _groupedDevices.Clear();
                // Sorting by platform before grouping fixes the card order, because GroupBy keeps
                // the order in which each key first appears. The key is "Model,Platform", so
                // devices differing in either value land in separate groups.
                var groupedBy = Manager.AllDeviceContexts.OrderBy(x => x.Thermostat.Platform)
                    .GroupBy(x => $"{x.Thermostat.Model},{x.Thermostat.Platform}");

                // The LINQ query is deferred and is only enumerated in the loop below. With
                // forceRefresh, it therefore reads the device list after the empty render and the
                // yield.
                if (forceRefresh)
                {
                    await StateHasChangedAsync();
                    await Task.Yield();
                }

                foreach (var item in groupedBy.Select(x => new GroupedDevice(GetDeviceInfoByKey(x.ToList()), x)))
                {
                    _groupedDevices.Add(item);
                }

                if (forceRefresh)
                {
                    foreach (var gDevice in _groupedDevices)
                    {
                        gDevice.ForceUpdate();
                    }
                }

                // _renderingList stays true through this render and is only cleared afterwards, so
                // the spinner branch in BuildRenderTree never shows mid-rebuild.
                await StateHasChangedAsync();

                _renderingList = false;
            }

            SetCurrentSelectedGroup();
        }

        /// <summary>
        /// Every device in a group shares its model and platform, so the first device describes the
        /// whole group. GroupBy never yields an empty group, so First always has an element.
        /// </summary>
        private GroupDeviceInfo GetDeviceInfoByKey(IList<DeviceContext> deviceContexts)
        {
            var item = deviceContexts.First();
            // With no model or an empty platform, the group gets a default GroupDeviceInfo.
            // CheckBoxIsDisabled treats such a group through its IsUnknown and IsEmpty members.
            if (item.Thermostat.Model.HasValue && !string.IsNullOrEmpty(item.Thermostat.Platform))
            {
                return new GroupDeviceInfo(ThermostatModels[item.Thermostat.Model]!, item.Thermostat.Platform);
            }

            return new GroupDeviceInfo();
        }

        /// <summary>
        /// Created anew for each device in OnWifiRefreshAction. RenderUserAuthenticationContent
        /// binds the EditForm to it.
        /// </summary>
        private EditContext _editContextUserAuthentication = null!;
        /// <summary>
        /// Disables both modal buttons and shows a spinner on OK while ExtractWifiConfig is
        /// running.
        /// </summary>
        private bool _modalButtonsDisabled;
        private bool _modalError;

        /// <summary>
        /// Prepares and opens the credentials modal for one device. A fresh EditContext with
        /// data-annotation validation wraps that device's UserAuthentication, so edits in the form
        /// write straight into it. The password field is focused after the modal is shown, using
        /// the id set in RenderUserAuthenticationForm.
        /// </summary>
        private async Task OnWifiRefreshAction(DeviceContext deviceContext)
        {
            _editContextUserAuthentication = new EditContext(deviceContext.Wifi.UserAuthentication);
            _editContextUserAuthentication.EnableDataAnnotationsValidation();

            // Setting this before ShowAsync matters, because RenderUserAuthenticationContent
            // renders nothing while it is null.
            _selectedDeviceContext = deviceContext;
            _modalError = false;
            await _modalUserAuthenticationUpload.ShowAsync();
            await JsFocusControl("authentication-password");
        }

        private async Task OnWifiCancelUserAuthenticationModalAction()
        {
            await _modalUserAuthenticationUpload.HideAsync();
        }

        /// <summary>
        /// Validates the credentials and asks the device's control flow to extract the Wi-Fi
        /// configuration. On failure the modal stays open with the error text and the buttons
        /// enabled again. On success the device is marked authenticated, the modal closes, and
        /// UIWifiValueChangedEvent is published.
        /// </summary>
        private async Task OnWifiAcceptUserAuthenticationModalAction()
        {
            if (!_editContextUserAuthentication.Validate())
            {
                return;
            }

            _modalError = false;
            // Disabling the buttons stops a second submit while the call is in flight.
            _modalButtonsDisabled = true;

            var r = await Manager
                .CreateControlFlow(_selectedDeviceContext!)
                .ExtractWifiConfig(_selectedDeviceContext!.Wifi, Configuration.Wifi);

            if (r.IsFailure)
            {
                _modalButtonsDisabled = false;
                _modalError = true;
                return;
            }

            // The device is marked authenticated before the selection is cleared, because the
            // null-forgiving access needs the stored device.
            _selectedDeviceContext!.Thermostat.WifiStatus = WifiStatus.PresentAuthenticated;
            _selectedDeviceContext = null;

            await _modalUserAuthenticationUpload.HideAsync();
            _modalButtonsDisabled = false;
            
            GlobalEventBus.Publish(UIWifiValueChangedEvent.Empty);
        }

        /// <summary>
        /// Resetting the row counter before each render makes the details ids restart at device-0.
        /// For example, groups of two and one devices get device-0, device-1 and device-2.
        /// </summary>
        protected override bool ShouldRender()
        {
            _itemIndex = 0;
            return base.ShouldRender();
        }
        private async Task EventBusOnDevicesChanged(DevicesChanged e)
        {
            await SetGroupedDevice();
        }

        private async Task EventBusOnUpgradeUpdateChanged(UpgradeUpdateChangedEvent evy)
        {
            await SetGroupedDevice();
        }

        /// <summary>
        /// Toggles a whole group. If any device is unselected, all devices are selected, and if
        /// every device is already selected, all are cleared. For example, a group of three with
        /// two selected gives selected = true. The loop stops at the first device whose result is
        /// not Valid.
        /// </summary>
        private async Task OnPortSelectAllAction(string key)
        {
            var selected = false;
            // ToList copies the group, so the loop is not affected by changes to the grouped
            // collection.
            var items = _groupedDevices.First(x => x.Key == key).ToList();
            if (items.Count != items.Count(x => x.Selected))
            {
                selected = true;
            }

            _batchSelect = true;
            try
            {
                foreach (var item in items)
                {
                    if (await SelectPort(item, selected) != PortSelectionResult.Valid)
                    {
                        // On an early stop the current selected group is not recomputed here. The
                        // page is only re-rendered.
                        await StateHasChangedAsync();
                        return;
                    }
                }
            }
            finally
            {
                // The finally block clears the flag even when a selection throws, so later
                // rebuilds are never blocked.
                _batchSelect = false;
            }

            SetCurrentSelectedGroup();
            await StateHasChangedAsync();
        }

        /// <summary>
        /// Sets _currentSelectedGroup to the info of the group holding a selected device, or to
        /// null when nothing is selected. If several groups held selected devices, the last one in
        /// list order would win.
        /// </summary>
        private void SetCurrentSelectedGroup()
        {
            _currentSelectedGroup = null;
            foreach (var group in _groupedDevices)
            {
                foreach (var device in group)
                {
                    if (device.Selected)
                    {
                        _currentSelectedGroup = GetDeviceInfoByKey(group.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// While true, SetGroupedDevice skips rebuilding the list.
        /// </summary>
        private bool _batchSelect;
        /// <summary>
        /// CheckBoxIsDisabled uses this value to lock every other group once a device is selected.
        /// </summary>
        private GroupDeviceInfo? _currentSelectedGroup;
        private async Task OnPortChangedAction(DeviceContext deviceContext, object? value)
        {
            // A checkbox change event carries a bool value, which is cast directly.
            await SelectPort(deviceContext, (bool)value!);
        }

        /// <summary>
        /// Checks compatibility and then runs exactly one action: Valid applies the requested
        /// state, UnknownDevice selects the device with the firmware-unrecognised flag, and any
        /// other result unselects the device and rebuilds the list. The result is returned so a
        /// select-all batch can stop.
        /// </summary>
        private async Task<PortSelectionResult> SelectPort(DeviceContext deviceContext, bool selected)
        {
            var r = SelectedDeviceIsCompatible(deviceContext, selected);
            await (r switch
            {
                PortSelectionResult.Valid => OnPortSelectedValid(deviceContext, selected),
                PortSelectionResult.UnknownDevice => OnDeviceSelectedHasNoFirmwareInformation(deviceContext, selected),
                _ => UnselectPort(deviceContext)
            });

            return r;
        }

        private Task OnDeviceSelectedHasNoFirmwareInformation(DeviceContext deviceContext, bool selected)
        {
            // This path always selects the device, and it is reached only when selecting a device
            // with no firmware string.
            deviceContext.Selected = true;
            
            // The published event carries FirmwareUnrecognized = true, so its subscribers can tell
            // this selection apart from a normal one.
            var changed = ComPortSelectionChangedEvent.Create(deviceContext, Manager.SelectedDeviceContexts);
            changed.FirmwareUnrecognized = true;
            GlobalEventBus.Publish(changed);
            
            return Task.CompletedTask;
        }

        private async Task OnPortSelectedValid(DeviceContext deviceContext, bool selected)
        {
            deviceContext.Selected = selected;
            SetCurrentSelectedGroup();
            // The new selection set is published first, followed by an empty UI value change, and
            // then this component re-renders.
            GlobalEventBus.Publish(ComPortSelectionChangedEvent.Create(deviceContext, Manager.SelectedDeviceContexts));
            GlobalEventBus.Publish(UIValueChangedEvent.Empty);
            await StateHasChangedAsync();
        }

        private async Task UnselectPort(DeviceContext deviceContext)
        {
            deviceContext.Selected = false;
            
            GlobalEventBus.Publish(ComPortSelectionChangedEvent.Create(deviceContext, Manager.SelectedDeviceContexts));
            // The Reset event also makes this component rebuild through OnUiValueChanged and
            // refresh its message. The forced rebuild below then re-creates every row.
            GlobalEventBus.Publish(new UIValueChangedEvent(UIValueChangedEvent.UIValueChangedValue.Reset));

            await SetGroupedDevice(true);
        }

        /// <summary>
        /// Decides whether a device may join the current selection. Clearing a selection is always
        /// Valid. A device with no firmware string yields UnknownDevice, but any conflict with an
        /// already selected device overrides that. Conflicts are checked in this order: other
        /// device without firmware, different model, then different platform. For example,
        /// selecting model 5 on platform "12" while model 5 on platform "14" is selected gives
        /// DifferentDevicePlatform.
        /// </summary>
        private PortSelectionResult SelectedDeviceIsCompatible(DeviceContext selectedDevice, bool isSelected)
        {
            // The device itself is excluded, so re-selecting an already selected device does not
            // conflict with itself.
            var others = Manager.SelectedDeviceContexts.Where(x => x != selectedDevice).ToList();
            var selectionResult = PortSelectionResult.Valid;

            if (!isSelected)
            {
                return PortSelectionResult.Valid;
            }

            if (string.IsNullOrEmpty(selectedDevice.Thermostat.Firmware))
            {
                selectionResult = PortSelectionResult.UnknownDevice;
            }

            if (others.Any())
            {
                foreach (var deviceContext in others)
                {
                    if (string.IsNullOrEmpty(deviceContext.Thermostat.Firmware))
                    {
                        selectionResult = PortSelectionResult.UnknownDeviceAlreadySelected;
                        // Only the first conflicting device counts, and the loop stops there.
                        break;
                    }

                    if (selectedDevice.Thermostat.Model != deviceContext.Thermostat.Model)
                    {
                        selectionResult = PortSelectionResult.DifferentDeviceModel;
                        break;
                    }

                    if (selectedDevice.Thermostat.Platform != deviceContext.Thermostat.Platform)
                    {
                        selectionResult = PortSelectionResult.DifferentDevicePlatform;
                        break;
                    }
                }
            }

            // Every conflict result shows the warning toast, and SelectPort then unselects the
            // device. UnknownDevice proceeds silently.
            if (selectionResult != PortSelectionResult.Valid && selectionResult != PortSelectionResult.UnknownDevice)
            {
                DisplayToast("CANNOT_SELECT", BSColor.Warning);
            }

            return selectionResult;
        }

        /// <summary>
        /// Decides whether a checkbox is disabled. Platforms not allowed in configurator mode are
        /// always locked, and an unknown group's select-all is locked. Otherwise checkboxes are
        /// free while nothing is selected. Once something is selected, only the group matching
        /// _currentSelectedGroup stays enabled.
        /// </summary>
        private bool CheckBoxIsDisabled(GroupedDevice devices, bool isSelectedAll)
        {
            if (!IsDeviceSelectable(devices.Info.Platform))
            {
                return true;
            }

            if (devices.Info.IsUnknown && isSelectedAll)
            {
                return true;
            }

            if (_currentSelectedGroup == null || _currentSelectedGroup.IsEmpty)
            {
                return false;
            }

            return !_currentSelectedGroup.IsSame(devices.Info);
        }

        #region Rendering

        private string LocalizedText(string key) => Localizer.GetString(key);

        /// <summary>
        /// Builds the card by hand with fixed sequence numbers. It contains the title, the header
        /// message, the device groups or a waiting spinner, and the credentials modal.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card h-100");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-title");
            builder.OpenElement(4, "h5");
            builder.AddContent(5, HtmlExtensions.MakeShortcut(Localizer.GetString("IDS_THERMOSTATS"), "form-control-logs"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "navbar navbar-icon-top navbar-dark bg-dark");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "navbar-text");
            builder.AddContent(10, _messageText);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "card-body scroll");
            // The spinner appears only when the list is empty and not in the middle of a rebuild.
            if (!_renderingList && _groupedDevices.Count == 0)
            {
                builder.OpenElement(13, "p");
                builder.AddAttribute(14, "class", "nodevice");
                builder.AddContent(15, LocalizedText("IDS_PLEASE_WAIT"));
                builder.CloseElement();
                builder.AddMarkupContent(16, "<div class=\"spinner\"><div class=\"lds-ripple\"><div></div><div></div></div></div>");
            }
            else
            {
                foreach (var devices in _groupedDevices)
                {
                    // Every group shares sequence 17. Each helper opens its own region, so its
                    // inner numbers start at 0 without clashing with the outer ones.
                    RenderDeviceGroup(builder, 17, devices);
                }
            }
            builder.CloseElement();
            builder.CloseElement();

            // The modal is always in the render tree so its reference exists. It stays hidden
            // until ShowAsync is called.
            RenderUserAuthenticationModal(builder, 18);
        }

        private void RenderDeviceGroup(RenderTreeBuilder builder, int sequence, GroupedDevice devices)
        {
            // The id combines a fixed prefix with the group key, which contains the model and the
            // platform.
            var selectAllId = "port-selectall" + devices.Key;

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card-shadow card-shadow-padding m-1");

            builder.OpenElement(2, "h5");
            builder.AddAttribute(3, "class", "header");
            builder.AddContent(4, devices.KeyModel);
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "list-group-item m-4");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "device-select select-all");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "custom-checkbox");
            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "id", selectAllId);
            builder.AddAttribute(13, "type", "checkbox");
            builder.AddAttribute(14, "disabled", CheckBoxIsDisabled(devices, true));
            // The select-all box is checked only when every device in the group is selected.
            builder.AddAttribute(15, "checked", devices.Count == devices.Count(x => x.Selected));
            builder.AddAttribute(16, "class", "form-check-input");
            // The lambda captures this group's key, so each select-all box toggles its own group.
            builder.AddAttribute(17, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => OnPortSelectAllAction(devices.Key)));
            builder.CloseElement();
            builder.OpenElement(18, "label");
            builder.AddAttribute(19, "for", selectAllId);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(20, "label");
            builder.AddAttribute(21, "for", selectAllId);
            builder.AddAttribute(22, "class", "form-control hand");
            builder.AddContent(23, LocalizedText("IDS_SELECT_ALL"));
            builder.CloseElement();
            builder.CloseElement();

            foreach (var deviceContext in devices)
            {
                // Every row uses sequence 24 inside this group's region. The counter moves on
                // after each row so the next details id is new.
                RenderDevice(builder, 24, devices, deviceContext);
                _itemIndex++;
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one port row. The row has a checkbox, the port label, status and Wi-Fi icons, a
        /// toggle for a details block, the read-only device fields, the log download component and,
        /// when a Wi-Fi module is present, its details.
        /// </summary>
        private void RenderDevice(RenderTreeBuilder builder, int sequence, GroupedDevice devices, DeviceContext deviceContext)
        {
            var portId = $"port-{deviceContext.Port}";
            // Uses the running counter, not the port name, so the details id is unique across all
            // groups in one render.
            var detailsId = $"device-{_itemIndex}";
            var statusIconClass = GetPortStatusIconClass(deviceContext.ThermostatStatus);

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "device");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "device-select");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "custom-checkbox");
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "id", portId);
            builder.AddAttribute(8, "type", "checkbox");
            builder.AddAttribute(9, "class", "form-check-input");
            builder.AddAttribute(10, "checked", deviceContext.Selected);
            builder.AddAttribute(11, "disabled", CheckBoxIsDisabled(devices, false));
            builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => OnPortChangedAction(deviceContext, args.Value)));
            builder.CloseElement();
            builder.OpenElement(13, "label");
            builder.AddAttribute(14, "for", portId);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "label");
            builder.AddAttribute(16, "for", portId);
            builder.AddAttribute(17, "class", "form-control hand");
            builder.AddAttribute(18, "title", $"{deviceContext.Port} {deviceContext.SerialPortComm.Who.CurrentCommandProcessor}");
            builder.AddContent(19, deviceContext.Port.ToSimplePort());
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "port-status");
            // Statuses without a mapped icon get an empty status cell.
            if (statusIconClass != null)
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", statusIconClass);
                builder.AddAttribute(24, "aria-hidden", "true");
                builder.AddAttribute(25, "title", LocalizedText(deviceContext.ThermostatStatus.ResourceKey()));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "port-wifi");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "fa-solid fa-wifi icon " + deviceContext.Thermostat.WifiStatus.CssClass());
            builder.AddAttribute(30, "title", LocalizedText(deviceContext.Thermostat.WifiStatus.ResourceKey()));
            builder.AddAttribute(31, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "port-toggle");
            builder.OpenElement(34, "span");
            builder.AddAttribute(35, "class", "fa-solid fa-chevron-up");
            builder.AddAttribute(36, "aria-hidden", "true");
            // This onclick is a plain JavaScript string, not a Blazor callback. It shows or hides
            // the details block by its id and swaps the chevron classes.
            builder.AddAttribute(37, "onclick", $"TelroFen.ToggleVisibility(this, '{detailsId}', 'fa-chevron-down', 'fa-chevron-up')");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "device-details");
            builder.AddAttribute(40, "id", detailsId);
            builder.AddAttribute(41, "data-visible", "true");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "row");

            RenderReadOnlyField(builder, 44, "input-group input-group-left mb-3", "input-group-text equal-labels-left",
                LocalizedText("IDS_PLATFORM"), "platform", "form-control readonly", deviceContext.Thermostat.Platform);

            RenderReadOnlyField(builder, 45, "input-group input-group-right mb-3", "input-group-text equal-labels-right",
                LocalizedText("IDS_FIRMWARE_VERSION"), "firmware-version",
                GetFirmwareVersionBackgroundClass(deviceContext.Thermostat.Firmware) + " form-control readonly",
                deviceContext.Thermostat.Firmware);

            RenderReadOnlyField(builder, 46, "input-group input-group-left mb-3", "input-group-text equal-labels-left",
                LocalizedText("IDS_MODEL"), "model", "form-control readonly", modelBuilder =>
                {
                    if (deviceContext.Thermostat.Model.HasValue)
                    {
                        modelBuilder.OpenElement(0, "span");
                        modelBuilder.AddContent(1, $"{ThermostatModels[deviceContext.Thermostat.Model]} ({deviceContext.Thermostat.Model})");
                        modelBuilder.CloseElement();
                    }
                });

            RenderReadOnlyField(builder, 47, "input-group input-group-right mb-3", "input-group-text equal-labels-right",
                LocalizedText("IDS_AUTOBOOTLOADER_VERSION"), "autobootlooader-version", "form-control readonly",
                deviceContext.Thermostat.AutobootloaderVersion);

            builder.OpenElement(48, "div");
            builder.OpenComponent<DownloadLogsComponent>(49);
            builder.AddComponentParameter(50, "DeviceContext", deviceContext);
            builder.CloseComponent();
            builder.CloseElement();

            // The Wi-Fi section is shown only when a module is present, whether or not it is
            // authenticated yet.
            if (deviceContext.Thermostat.WifiStatus.In(WifiStatus.PresentNotAuthenticated, WifiStatus.PresentAuthenticated))
            {
                RenderWifiModule(builder, 51, deviceContext);
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Maps three port states to icon classes and returns null for every other state. The
        /// caller skips the icon when it gets null.
        /// </summary>
        private static string? GetPortStatusIconClass(PortStatus status)
        {
            return status switch
            {
                PortStatus.Ready => "fa-solid fa-check icon",
                PortStatus.UsbDisabled => "fa-solid fa-xmark icon",
                PortStatus.Incompatible => "fa-solid fa-exclamation icon",
                _ => null
            };
        }

        /// <summary>
        /// Renders the Wi-Fi module block. An unauthenticated module gets a success-styled
        /// "authenticate" button with a lock icon, and an authenticated one gets a plain button.
        /// Both buttons open the credentials modal. Each module field falls back to the localised
        /// unknown text when the module or that value is null.
        /// </summary>
        private void RenderWifiModule(RenderTreeBuilder builder, int sequence, DeviceContext deviceContext)
        {
            var needsAuthentication = deviceContext.Thermostat.WifiStatus == WifiStatus.PresentNotAuthenticated;
            var module = deviceContext.Wifi.Module;
            var unknown = LocalizedText("IDS_WIFI_MODULE_UNKNOWN");

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "wifi-module");
            builder.AddMarkupContent(2, "<span>Wi-Fi Module</span>");
            builder.OpenElement(3, "button");
            builder.AddAttribute(4, "class", needsAuthentication ? "btn btn-outline-success btn-vsm" : "btn btn-outline-dark btn-vsm");
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnWifiRefreshAction(deviceContext)));
            builder.AddContent(6, LocalizedText(needsAuthentication ? "BTN_WIFI_AUTHENTICATE" : "BTN_WIFI_AUTHENTICATED"));
            builder.OpenElement(7, "i");
            builder.AddAttribute(8, "title", LocalizedText("IDS_WIFI_AUTHENTICATE"));
            builder.AddAttribute(9, "class", needsAuthentication ? "fa fa-lock wifi-lock" : "fa fa-unlock-alt wifi-unlock");
            builder.AddAttribute(10, "aria-hidden", "true");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // These fields reuse sequences 11 to 17 inside this method's own region, and each
            // field opens a nested region of its own.
            RenderReadOnlyField(builder, 11, "input-group mb-3 input-group-left", "input-group-text equal-labels-left-long",
                LocalizedText("IDS_WIFI_MODULE_FW_VER"), "platform", "form-control readonly", module?.FirmwareVersion ?? unknown);
            RenderReadOnlyField(builder, 12, "input-group mb-3 input-group-right", "input-group-text equal-labels-right",
                LocalizedText("IDS_WIFI_MODULE_MAC"), "platform", "form-control readonly", module?.MACAddress ?? unknown);
            RenderReadOnlyField(builder, 13, "input-group mb-3 input-group-left", "input-group-text equal-labels-left-long",
                LocalizedText("IDS_WIFI_MODULE_NWK_STS"), "platform", "form-control readonly", module?.NetworkStatus ?? unknown);
            RenderReadOnlyField(builder, 14, "input-group mb-3 input-group-right", "input-group-text equal-labels-right",
                LocalizedText("IDS_WIFI_MODULE_NWK_SSID"), "platform", "form-control readonly", module?.NetworkSSID ?? unknown);
            RenderReadOnlyField(builder, 15, "input-group mb-3 input-group-left", "input-group-text equal-labels-left-long",
                LocalizedText("IDS_WIFI_MODULE_NWK_IP"), "platform", "form-control readonly", module?.NetworkIP ?? unknown);
            RenderReadOnlyField(builder, 16, "input-group mb-3 input-group-right", "input-group-text equal-labels-right",
                LocalizedText("IDS_WIFI_MODULE_NWK_SIG_STR"), "platform", "form-control readonly", module?.NetworkSignal ?? unknown);
            RenderReadOnlyField(builder, 17, "input-group mb-3 input-group-left", "input-group-text equal-labels-left-long",
                LocalizedText("IDS_WIFI_MODULE_NTP_STS"), "platform", "form-control readonly", module?.NTPStats ?? unknown);

            builder.CloseRegion();
        }

        /// <summary>
        /// Wraps a plain text value in a fragment and hands it to the general overload. A null
        /// value renders an empty span.
        /// </summary>
        private static void RenderReadOnlyField(RenderTreeBuilder builder, int sequence, string groupClass, string labelClass,
            string label, string name, string valueClass, string? value)
        {
            RenderReadOnlyField(builder, sequence, groupClass, labelClass, label, name, valueClass, valueBuilder => valueBuilder.AddContent(0, value));
        }

        /// <summary>
        /// Emits a label and a span holding the given content, grouped in a div. The region keeps
        /// the inner sequence numbers local to each field.
        /// </summary>
        private static void RenderReadOnlyField(RenderTreeBuilder builder, int sequence, string groupClass, string labelClass,
            string label, string name, string valueClass, RenderFragment content)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", groupClass);
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", labelClass);
            builder.AddContent(4, label);
            builder.CloseElement();
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "name", name);
            builder.AddAttribute(7, "class", valueClass);
            builder.AddContent(8, content);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Declares the credentials modal. It is centred, has a static backdrop, no close button
        /// and no scrolling, so it can only be dismissed by Cancel or by a successful OK. The
        /// captured reference is what OnWifiRefreshAction and the accept and cancel handlers show
        /// and hide.
        /// </summary>
        private void RenderUserAuthenticationModal(RenderTreeBuilder builder, int sequence)
        {
            RenderFragment header = RenderUserAuthenticationHeader;
            // The modal instance passed in is ignored. The content always comes from the
            // component's own fields.
            RenderFragment<BSModalBase> content = _ => RenderUserAuthenticationContent;

            builder.OpenRegion(sequence);
            builder.OpenComponent<BSModal>(0);
            builder.AddComponentParameter(1, "IsCentered", true);
            builder.AddComponentParameter(2, "HasCloseButton", false);
            builder.AddComponentParameter(3, "AllowScroll", false);
            builder.AddComponentParameter(4, "IsStaticBackdrop", true);
            builder.AddComponentParameter(5, "Header", header);
            builder.AddComponentParameter(6, "Content", content);
            builder.AddComponentReferenceCapture(7, value => _modalUserAuthenticationUpload = (BSModal)value);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private void RenderUserAuthenticationHeader(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            builder.AddContent(1, LocalizedText("IDS_WIFI_AUTHENTICATION_NOTICE"));
            builder.AddMarkupContent(2, "<br><br>");
            builder.AddContent(3, HtmlExtensions.ToMarkup(Localizer.GetString("IDS_WIFI_USER_AUTH_PASSWORD_MSG").Value));
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the form in an EditForm bound to the EditContext from OnWifiRefreshAction, so a
        /// valid submit reaches OnWifiAcceptUserAuthenticationModalAction.
        /// </summary>
        private void RenderUserAuthenticationContent(RenderTreeBuilder builder)
        {
            if (_selectedDeviceContext == null)
            {
                return;
            }

            RenderFragment<EditContext> childContent = _ => RenderUserAuthenticationForm;

            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "EditContext", _editContextUserAuthentication);
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnWifiAcceptUserAuthenticationModalAction));
            builder.AddComponentParameter(3, "ChildContent", childContent);
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders the username and password inputs plus the Cancel and OK buttons. Value and
        /// ValueChanged write straight into the selected device's UserAuthentication.
        /// ValueExpression lets validation attach messages to the right field.
        /// </summary>
        private void RenderUserAuthenticationForm(RenderTreeBuilder builder)
        {
            var userAuthentication = _selectedDeviceContext!.Wifi.UserAuthentication;
            Expression<Func<string>> usernameExpression = () => userAuthentication.Username;
            Expression<Func<string>> passwordExpression = () => userAuthentication.Password;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "input-group");
            builder.OpenElement(6, "label");
            builder.AddAttribute(7, "class", "input-group-text");
            builder.AddContent(8, LocalizedText("IDS_WIFI_USER_AUTH_USERNAME"));
            builder.CloseElement();
            builder.OpenComponent<InputText>(9);
            builder.AddComponentParameter(10, "type", "text");
            builder.AddComponentParameter(11, "class", "form-control");
            builder.AddComponentParameter(12, "readonly", "true");
            builder.AddComponentParameter(13, "Value", userAuthentication.Username);
            builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => userAuthentication.Username = value));
            builder.AddComponentParameter(15, "ValueExpression", usernameExpression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-6");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "input-group");
            builder.OpenElement(20, "label");
            builder.AddAttribute(21, "class", "input-group-text");
            builder.AddContent(22, LocalizedText("IDS_WIFI_USER_AUTH_PASSWORD"));
            builder.CloseElement();
            builder.OpenElement(23, "div");
            builder.OpenComponent<InputText>(24);
            builder.AddComponentParameter(25, "type", "password");
            // This id is the one OnWifiRefreshAction focuses after the modal opens.
            builder.AddComponentParameter(26, "id", "authentication-password");
            builder.AddComponentParameter(27, "class", "form-control");
            builder.AddComponentParameter(28, "Value", userAuthentication.Password);
            builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<string>(this, value => userAuthentication.Password = value));
            builder.AddComponentParameter(30, "ValueExpression", passwordExpression);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "modal-buttons w-100");
            if (_editContextUserAuthentication != null)
            {
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                // Both buttons follow _modalButtonsDisabled, and OK also shows a spinner while the
                // request runs.
                builder.AddAttribute(35, "disabled", _modalButtonsDisabled);
                builder.AddAttribute(36, "class", "btn btn-warning");
                builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnWifiCancelUserAuthenticationModalAction));
                builder.AddContent(38, LocalizedText("IDS_BUTTON_CANCEL"));
                builder.CloseElement();

                builder.OpenElement(39, "button");
                // OK is a submit button, so a click goes through EditForm validation before the
                // accept handler runs.
                builder.AddAttribute(40, "type", "submit");
                builder.AddAttribute(41, "class", "btn btn-secondary");
                builder.AddAttribute(42, "disabled", _modalButtonsDisabled);
                builder.AddContent(43, LocalizedText("IDS_BUTTON_OK"));
                if (_modalButtonsDisabled)
                {
                    builder.AddMarkupContent(44, "<i class=\"fa fa-refresh icon-spin-fast right top\"></i>");
                }
                builder.CloseElement();
            }

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "modal-error w-100");
            // The error text appears only after ExtractWifiConfig has failed, and it is cleared
            // the next time the modal opens or is submitted.
            if (_modalError)
            {
                builder.AddContent(47, LocalizedText("IDS_WIFI_USER_AUTH_ERROR"));
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        #endregion
    }
}
