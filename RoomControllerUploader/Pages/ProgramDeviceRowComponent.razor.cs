/*
 * Renders one row of a room-controller device list and runs the programming job for that row. The
 * row shows its COM port, device id, model, a status icon and a checkbox wrapped in a tooltip that
 * reports the last run. All row state lives in the DeviceSelectorRow passed in as Model, which
 * this component changes in place. On initialization the component subscribes to
 * ProgrammingCanStartEvent. When a ready row receives that event, it checks the restored contract
 * for its IDU model, pushes that contract to the thermostat, then writes the LATS points over the
 * serial port if LATS data came with the event. Every exit after the readiness check publishes
 * ProgrammingCompletedEvent with the outcome.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using RoomControllerUploader.Code;
using RoomControllerUploader.Shared;
using TelroFen.Lib.Extensions;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Utils;
using Device = TelroFen.Lib.Loaders.LG.Device;

namespace RoomControllerUploader.Pages;

public class ProgramDeviceRowComponent : BaseComponent
{
    /// <summary>
    /// Added as a bare attribute to every element and inline markup that this row emits, so that
    /// the component's scoped stylesheet rules match them.
    /// </summary>
    private const string CssScope = "b-h9m18hgbjv";

    /// <summary>
    /// Shared row state: the checkbox, the programming job and the parent all read and write this
    /// same instance.
    /// </summary>
    [Parameter]
    public DeviceSelectorRow Model { get; set; }

    /// <summary>
    /// Raised with the new checkbox value after Model.IsSelected has already been updated.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnChange { get; set; }

    [Inject] private Serilog.ILogger _logger { get; set; }
    [Inject] IVLB_Protocol _protocol { get; set; }

    /// <summary>
    /// IsSelected starts true, so a new row takes part in the next programming run until it is
    /// unchecked. Each run clears IsSelected when it finishes.
    /// </summary>
    public record DeviceSelectorRow(string DeviceId, string ModelName, string IDUModel)
    {
        public string DeviceId { get; init; } = DeviceId;
        public string ModelName { get; init; } = ModelName;
        public string IDUModel { get; init; } = IDUModel;
        public bool IsSelected { get; set; } = true;
        public bool IsActive { get; set; } = false;
        public bool IsProgrammed { get; set; } = false;
        public DeviceContext DeviceContext { get; set; }
        public UploaderContractSaveRestore UploadContract { get; set; }
        /// <summary>
        /// Maps a 16-bit point id to a status text. It is emptied at the start of each run and
        /// filled by contract-push failures and LATS write failures.
        /// </summary>
        public Dictionary<ushort, string> FailedPointIds { get; set; } = [];
        public bool? IsLastRunSuccess { get; set; }

        public int? PairedCOMPort { get; set; }

        /// <summary>
        /// Null until a DeviceContext is attached, and the port label then renders empty.
        /// </summary>
        public int? COMPort => DeviceContext?.SerialPortComm.Port;

        /// <summary>
        /// EventOnProgrammingCanStart ignores the row unless all three conditions hold.
        /// </summary>
        public bool ReadyToProgram => IsActive && DeviceContext is not null && IsSelected;

        public bool HasCOMPort => DeviceContext is not null;
        public string GetIsSelectedText => IsProgrammed ? "Reprogram" : "Program";

        public string GetRowStateClass => IsActive ? "" : "opacity-50";
        /// <summary>
        /// null gives no tint, true gives a green tint, false gives a red tint.
        /// </summary>
        public string IsLastRunSuccessClass => IsLastRunSuccess is null ? string.Empty : IsLastRunSuccess == true ? "bg-success bg-opacity-10" : "bg-danger bg-opacity-10";
        /// <summary>
        /// Localization key for the detail line of the tooltip. It is reset to empty at the start
        /// of each run and set only when a specific failure is found.
        /// </summary>
        public string ActionInfoDetailsKey { get; set; } = "";
        public string ActionInfoKey => IsLastRunSuccess is null ? string.Empty : IsLastRunSuccess == true ? "SUCCEEDED_LAST_PROGRAMMING" : "FAILED_LAST_PROGRAMMING";

        /// <summary>
        /// Counts shown in the tooltip. NbPointsFmb takes the total reported by the contract-push
        /// progress callback, and NbPointsLATS takes the number of LATS points sent.
        /// </summary>
        public int NbPointsFmb = 0;
        public int NbPointsLATS = 0;

        /// <summary>
        /// One line per failed point, written as "name : status". The prepended empty entry makes
        /// the text start with a newline, so two failures give "\nA : x\nB : y" and no failures
        /// give an empty string.
        /// </summary>
        public string PointIdErrorDetails => string.Join("\n", FailedPointIds.Select(x => GetPointName(x.Key) + " : " + x.Value).Prepend(string.Empty));

        /// <summary>
        /// Tries three ways to name a point. First it looks up the point in the stored upload
        /// contract; if that lookup finds nothing, finds no contract or gets a blank name, it uses
        /// the VLB_DB_ID enum name, and last the decimal number.
        /// </summary>
        string GetPointName(uint key)
        {
            try
            {
                // The contract ids are lowercase, zero-padded hex, so key 418 becomes "0x01a2".
                var looking_key = "0x" + key.ToString("x4");
                var name = UploadContract?.Device?.DbPoints.First(x => x.Id == looking_key).Name.GetLanguage(Language);
                // A blank name is treated like a missing point so that the enum fallback is used.
                if (string.IsNullOrWhiteSpace(name)) throw new Exception();
                return name;
            }
            catch (Exception)
            {
                try
                {
                    // An id with no matching enum member prints as its number.
                    return ((VLB_DB_ID)(ushort)key).ToString();
                }
                catch (Exception)
                {
                    return key.ToString();
                }

            }
        }

    }

    /// <summary>
    /// Each sequence number is a fixed literal that marks a position in the output, and each branch
    /// uses its own numbers so the renderer can diff between renders. Keep them unique and constant
    /// when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row pt-1 pb-1 col-12 w-100 " + Model.GetRowStateClass);
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "input-group d-inline-flex align-items-center w-auto");
        builder.AddAttribute(5, CssScope);

        builder.OpenElement(6, "label");
        builder.AddAttribute(7, "class", "input-group-text not-greyed com-labels h-100");
        builder.AddAttribute(8, CssScope);
        builder.AddContent(9, Model.COMPort?.ToSimplePort());
        // The lock icon appears only when a paired port is recorded and _displayDebugComponents is
        // on, and that flag defaults to false.
        if (Model.PairedCOMPort.HasValue && _displayDebugComponents)
        {
            builder.AddMarkupContent(10, "<span class=\"w-100\" " + CssScope + "></span>\r\n                ");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "fa-solid text-muted fa-lock fa-sm opacity-75");
            builder.AddAttribute(13, "title", Model.PairedCOMPort?.ToSimplePort() + " paired to this Device Id until disconnected");
            builder.AddAttribute(14, "aria-hidden", "true");
            builder.AddAttribute(15, CssScope);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n        ");

        builder.OpenElement(17, "label");
        builder.AddAttribute(18, "class", "input-group-text not-greyed equal-labels h-100");
        builder.AddAttribute(19, CssScope);
        builder.AddContent(20, Model.DeviceId);
        builder.CloseElement();
        builder.AddMarkupContent(21, "\r\n        ");

        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "class", "input-group-text not-greyed equal-labels h-100");
        builder.AddAttribute(24, CssScope);
        builder.AddContent(25, Model.ModelName);
        builder.CloseElement();
        builder.AddMarkupContent(26, "\r\n        ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "input-group-text not-greyed programmed-label");
        builder.AddAttribute(29, CssScope);
        builder.AddMarkupContent(30, "<span class=\"w-100\" " + CssScope + "></span>");
        // A running job shows a spinner, which takes priority over the programmed check and the
        // not-programmed cross.
        if (_isProgramming)
        {
            builder.AddMarkupContent(31, "<div class=\"text-center\" " + CssScope + "><div class=\"spinner-border align-self-center spinner-grow-sm\" aria-hidden=\"true\" " + CssScope + "></div></div>");
        }
        else if (Model.IsProgrammed)
        {
            builder.AddMarkupContent(32, "<span class=\"fa-solid icon text-success fa-square-check\" aria-hidden=\"true\" " + CssScope + "></span>");
        }
        else
        {
            builder.AddMarkupContent(33, "<span class=\"fa-solid icon text-muted fa-square-xmark opacity-75 h-100\" aria-hidden=\"true\" " + CssScope + "></span>");
        }
        builder.AddMarkupContent(34, "<span class=\"w-100\" " + CssScope + "></span>");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n        ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "input-group-text d-inline-flex align-items-center w-auto action-entry " + Model.IsLastRunSuccessClass);
        builder.AddAttribute(38, CssScope);

        builder.OpenComponent<TooltipComponent>(39);
        // The tooltip becomes active only after a run has recorded an outcome.
        builder.AddComponentParameter(40, "IsActivated", Model.IsLastRunSuccess.HasValue);
        builder.AddAttribute(41, "Tooltip", (RenderFragment)(tooltipBuilder =>
        {
            tooltipBuilder.OpenElement(42, "div");
            tooltipBuilder.AddAttribute(43, "class", "propertyTitle");
            tooltipBuilder.AddAttribute(44, CssScope);
            // GetString returns a LocalizedString, and the cast takes its text.
            tooltipBuilder.AddContent(45, (string)Localizer.GetString(Model.ActionInfoKey));
            tooltipBuilder.CloseElement();
            tooltipBuilder.AddMarkupContent(46, "\r\n                    ");

            tooltipBuilder.OpenElement(47, "div");
            tooltipBuilder.AddAttribute(48, "class", "propertyDetails");
            tooltipBuilder.AddAttribute(49, CssScope);
            tooltipBuilder.AddContent(50, (string)Localizer.GetString(Model.ActionInfoDetailsKey));
            tooltipBuilder.CloseElement();
            tooltipBuilder.AddMarkupContent(51, "\r\n                    ");

            tooltipBuilder.OpenElement(52, "div");
            tooltipBuilder.AddAttribute(53, "class", "propertyCount");
            tooltipBuilder.AddAttribute(54, CssScope);
            tooltipBuilder.AddContent(55, "FMB: ");
            tooltipBuilder.AddContent(56, Model.NbPointsFmb);
            tooltipBuilder.CloseElement();
            tooltipBuilder.AddMarkupContent(57, "\r\n                    ");

            tooltipBuilder.OpenElement(58, "div");
            tooltipBuilder.AddAttribute(59, "class", "propertyCount");
            tooltipBuilder.AddAttribute(60, CssScope);
            tooltipBuilder.AddContent(61, "LATS: ");
            tooltipBuilder.AddContent(62, Model.NbPointsLATS);
            tooltipBuilder.CloseElement();
            tooltipBuilder.AddMarkupContent(63, "\r\n                    ");

            tooltipBuilder.OpenElement(64, "div");
            tooltipBuilder.AddAttribute(65, "class", "propertyFailure color-inverted");
            tooltipBuilder.AddAttribute(66, CssScope);
            tooltipBuilder.AddContent(67, Model.PointIdErrorDetails);
            tooltipBuilder.CloseElement();
        }));
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(contentBuilder =>
        {
            // Inactive rows show neither the label nor the checkbox.
            if (Model.IsActive)
            {
                contentBuilder.AddContent(69, Model.GetIsSelectedText);
                contentBuilder.AddMarkupContent(70, "<span class=\"w-100\" " + CssScope + "></span>\r\n                        ");
                contentBuilder.OpenElement(71, "input");
                contentBuilder.AddAttribute(72, "type", "checkbox");
                contentBuilder.AddAttribute(73, "checked", Model.IsSelected);
                contentBuilder.AddAttribute(74, "disabled", !Model.IsActive);
                // For a checkbox change, args.Value holds the new checked state as a bool.
                contentBuilder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => SelectDevice((bool)args.Value)));
                contentBuilder.AddAttribute(76, CssScope);
                contentBuilder.CloseElement();
            }
            // Only an explicit false shows the warning mark, and a row that has never run shows
            // none.
            if (Model.IsLastRunSuccess == false)
            {
                contentBuilder.AddMarkupContent(77, "<span class=\"fa-solid fa-lg icon text-danger fa-exclamation m-2\" aria-hidden=\"true\" " + CssScope + "></span>");
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sets the model before raising OnChange so that the parent's handler sees the new selection.
    /// </summary>
    private async void SelectDevice(bool value)
    {
        Model.IsSelected = value;
        await OnChange.InvokeAsync(value);
    }

    /// <summary>
    /// Sends eight LATS points one after another, each as a persistent write request encoded with
    /// the injected protocol. Each request waits up to a 5000 timeout for a reply. A point fails
    /// when the transport fails or the reply status is not VLB_ERROR_NONE, and a failure does not
    /// stop the loop. The method returns the failures by id, or an empty success when there are
    /// none.
    /// </summary>
    async Task<Result<ResultEmpty, Dictionary<VLB_DB_ID, VLB_ErrorCode>>> SendLatsDeviceVlbConfig(Device device)
    {
        var deviceContext = Model.DeviceContext;
        var serialPortComm = deviceContext.SerialPortComm;
        // The CSV string is sent as UTF-8 bytes, and every other value is passed as raw bytes
        // taken from the LATS device.
        var points = new Dictionary<VLB_DB_ID, byte[]>
        {
            { VLB_DB_ID.VLB_DB_ID_AV_CC_ADDRESS_GROUP, device.CcAddressGroup },
            { VLB_DB_ID.VLB_DB_ID_AV_CC_ADDRESS_UNIT, device.CcAddressUnit },
            { VLB_DB_ID.VLB_DB_ID_CSV_LATS_STRING, ASCIIEncoding.UTF8.GetBytes(device.CsvLatsString) },
            { VLB_DB_ID.VLB_DB_ID_AV_ESP_SLOW, device.EspSlowBytes },
            { VLB_DB_ID.VLB_DB_ID_AV_ESP_LOW, device.EspLowBytes },
            { VLB_DB_ID.VLB_DB_ID_AV_ESP_MEDIUM, device.EspMediumBytes },
            { VLB_DB_ID.VLB_DB_ID_AV_ESP_HIGH, device.EspHighBytes },
            { VLB_DB_ID.VLB_DB_ID_AV_ESP_POWER, device.EspPowerBytes }
        };

        var failedMessages = new Dictionary<VLB_DB_ID, VLB_ErrorCode>();
        // Always eight, the number of entries above.
        Model.NbPointsLATS = points.Count;

        foreach (var point in points)
        {
            byte[] request_bytes =
                    VLB_Commands
                        .WritePointRequest(SerialPortComm.COM_PORT_ADDRESS, point.Key, point.Value, persistent: true)
                        .Encode(_protocol);

            var response_result = await serialPortComm.Request(request_bytes, 5000);

            if (response_result.IsFailure || response_result.Value.ToVLB_MessageWriteResponse().Status != (byte)VLB_ErrorCode.VLB_ERROR_NONE)
            {
                _logger.Error($"Point {point.Key} failed com{deviceContext.Port} with data {point.Value.ToHex()}");
                // A transport failure has no reply to read, so it is recorded as
                // LOCAL_ERROR_LISTENING_FAILED. Otherwise the device's own status is stored.
                failedMessages.AddOrUpdate(point.Key, response_result.IsFailure ? VLB_ErrorCode.LOCAL_ERROR_LISTENING_FAILED : response_result.Value.ToVLB_MessageWriteResponse().StatusEnum);
            }
            else
            {
                failedMessages.Remove(point.Key);
            }
        }

        // Each branch converts implicitly to the Result type, with the dictionary as the error and
        // ResultEmpty as the success.
        return failedMessages.Count > 0 ? failedMessages : ResultEmpty.Empty;
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // The subscription token is stored in the base component's SubscriptionTokens.
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<ProgrammingCanStartEvent>(EventOnProgrammingCanStart));
    }
    /// <summary>
    /// Drives the spinner in the status cell while a run is in progress.
    /// </summary>
    public bool _isProgramming { get; set; }
    public bool _displayDebugComponents = false;
    /// <summary>
    /// Runs the whole programming sequence for this row. Any check that fails marks the run as
    /// failed, sets a detail key, publishes a failed completion, clears the busy flag and deselects
    /// the row.
    /// </summary>
    async Task EventOnProgrammingCanStart(ProgrammingCanStartEvent evt)
    {
        if (Model.ReadyToProgram is false)
            return;
        _isProgramming = true;
        // Clears the results of the previous run and renders the spinner before any device work
        // starts.
        Model.ActionInfoDetailsKey = "";
        Model.FailedPointIds = [];
        await StateHasChangedAsync();

        // Restored contracts are keyed by IDU model, so a row whose model has no backup cannot be
        // programmed.
        if (evt.RestoredContracts.ContainsKey(Model.IDUModel) is false)
        {
            Model.IsLastRunSuccess = false;
            Model.ActionInfoDetailsKey = "IDS_CANT_FIND_BACKUP_FOR_DEVICE_IDU_MODEL";
            await StateHasChangedAsync();

            GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, false));
            _isProgramming = false;
            // Deselecting means a later start event skips this row until the user checks it again.
            Model.IsSelected = false;
            return;
        }
        var uploadFileContract = evt.RestoredContracts[Model.IDUModel];

        // A thermostat with no model compares as an empty string.
        if (uploadFileContract.Device.Model != (Model.DeviceContext.Thermostat.Model?.ToString() ?? ""))
        {
            Model.IsLastRunSuccess = false;
            Model.ActionInfoDetailsKey = "IDS_CANT_USE_BACKUP_FROM_DIFFERENT_MODEL";
            await StateHasChangedAsync();
            GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, false));
            _isProgramming = false;
            Model.IsSelected = false;
            return;
        }

        // The revision check runs only when both revisions are known, and any text difference
        // rejects the backup.
        if (uploadFileContract.Device.DbRev != null && Model.DeviceContext.Thermostat.DbRev.HasValue)
        {
            if (uploadFileContract.Device.DbRev != (Model.DeviceContext.Thermostat.DbRev?.ToString() ?? "0"))
            {
                Model.IsLastRunSuccess = false;
                Model.ActionInfoDetailsKey = "IDS_CANT_USE_BACKUP_FROM_FUTURE_VERSION";
                await StateHasChangedAsync();
                GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, false));
                _isProgramming = false;
                Model.IsSelected = false;
                return;
            }
        }

        // Stored so that GetPointName can turn failed ids into point names from this contract.
        Model.UploadContract = uploadFileContract;

        // The callbacks, in order, handle the start (history event), progress (the total goes into
        // NbPointsFmb and the row rerenders), point success, point error and completion. Point ids
        // are parsed from the same "0x…" hex form that GetPointName looks up.
        await Model.DeviceContext.PushThermostatContract(Configuration, _protocol, uploadFileContract,
            (context, count) =>
            {
                GlobalEventBus.Publish(new HistoryEvent(HistoryEvenSeverity.Info, "IDS_SAVE_RESTORE_RESTORE_START", context.Port, count));
            }, async (context, current, of) =>
            {
                Model.NbPointsFmb = of;
                await StateHasChangedAsync();
            }, (context, point) =>
            {
                _logger.Information($"Configure contract success: com{context.Port} DBPointID:{point.Id}");
                // A point that succeeds removes any failure recorded earlier for the same id.
                Model.FailedPointIds.Remove((UInt16)new System.ComponentModel.UInt16Converter().ConvertFromString(point.Id));
            }, (context, point, status, requestData) =>
            {
                _logger.Error($"Configure contract error: {status} com{context.Port} DBPointID:{point.Id} request:{requestData.ToHex()} requestLiteral: {ASCIIEncoding.UTF8.GetString(requestData)}");
                Model.FailedPointIds.AddOrUpdate((UInt16)new System.ComponentModel.UInt16Converter().ConvertFromString(point.Id), status.ToString());
                GlobalEventBus.Publish(new HistoryEvent(HistoryEvenSeverity.Error, $"IDS_SAVE_RESTORE_RESTORE_{status}", context.Port, point.Id, point.Min, point.Max, point.Value));
            }, async (context, result) =>
            {
                // The run counts as successful if the push reports success or no failed ids
                // remain.
                if (result.IsSuccess || Model.FailedPointIds.IsEmpty())
                {
                    Model.IsProgrammed = true;
                    Model.IsLastRunSuccess = true;
                }
                else
                {
                    Model.IsLastRunSuccess = false;
                }
                await Task.CompletedTask;
            });

        await StateHasChangedAsync();

        // With no LATS data the run ends here, using the outcome of the contract push.
        if (evt.Lats is null)
        {
            _isProgramming = false;
            Model.IsSelected = false;
            GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, Model.IsLastRunSuccess.Value));
            return;
        }

        Device device = null;
        try
        {
            // First throws when no LATS device matches this row's id, which leads to the
            // unknown-device failure below.
            device = evt.Lats.Devices.First(d => d.DeviceId == Model.DeviceId);
        }
        catch (Exception)
        {
            Model.IsLastRunSuccess = false;
            Model.ActionInfoDetailsKey = "IDS_CANT_RESTORE_LATS_UNKNOWN_DEVICE";
            await StateHasChangedAsync();

            GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, false));
            _isProgramming = false;
            Model.IsSelected = false;
            return;
        }

        // A LATS failure overrides a successful contract push and adds its failed ids to the
        // tooltip details.
        var latsResult = await SendLatsDeviceVlbConfig(device);
        if (latsResult.IsFailure)
        {
            Model.IsLastRunSuccess = false;
            Model.ActionInfoDetailsKey = "LATS_VLB_DB_ID_FAILED";
            latsResult.Error.ForEach(x => Model.FailedPointIds.Add((ushort)x.Key, x.Value.ToString()));
            TelroFenExceptions.LatsVlbDbIdFailed(latsResult.Error.Select(x => x.Key).ToList(), Model.DeviceContext.Port);
        }

        await StateHasChangedAsync();
        // The busy flag is cleared only after the final render, so the status cell switches from
        // spinner to result on the next render.
        _isProgramming = false;
        Model.IsSelected = false;
        GlobalEventBus.Publish(ProgrammingCompletedEvent.Create(Model.DeviceId, Model.IsLastRunSuccess.Value));
    }
}
