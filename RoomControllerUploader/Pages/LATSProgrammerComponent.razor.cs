/*
 * Lets the user pick device rows from a loaded MTC's LATS section, match them to connected devices
 * by COM port, and start programming them. SetMtc builds one row per LATS device and one row per
 * distinct model. Choosing a model marks its rows active, and UpdateDeviceCOMPorts gives rows
 * device contexts by COM port; it runs again after every row change and every device, COM-port or
 * upgrade event. The Program button fetches one uploader contract per IDU model, marks the chosen
 * ids Ongoing, records their COM-port pairings and publishes ProgrammingCanStartEvent. Each
 * ProgrammingCompletedEvent records one device's outcome; once none is Ongoing, the LATS is saved,
 * a summary toast shows and the status map is cleared.
 */
namespace RoomControllerUploader.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using TelroFen.Lib.Loaders.LG;
using Code;
using TelroFen.Lib.Extensions;
using BlazorStrap;
using TelroFen.Lib.Devices;
using Redbus;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Events;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.FM8.Models;
using Serilog;
using System.Threading;
using System.Threading.Tasks;


public class LATSProgrammerComponent : BaseComponent
{
    /// <summary>
    /// Every element gets this as a value-less attribute so the component's scoped style rules
    /// match it.
    /// </summary>
    private const string CssScope = "b-fg6ybuiz7k";

    [Inject]
    private ILogger _logger { get; set; }

    [Inject]
    private ThermostatModels ThermostatModels { get; set; }

    [Inject]
    private IVLB_Protocol _protocol { get; set; }

    [Parameter]
    public EventCallback<Mtc> OnDeviceProgramCompleted { get; set; }

    /// <summary>
    /// Starts as Mtc.Empty so _isMtcLoaded reads false until SetMtc supplies a real MTC; ClearMtc
    /// puts it back.
    /// </summary>
    private Mtc _mtc { get; set; } = Mtc.Empty;
    /// <summary>
    /// Used both to fetch uploader contracts per IDU model when a run starts and to save the
    /// updated LATS when a run ends.
    /// </summary>
    private MtcLoader _mtcLoader = new("MTC_LOADER_KEY_PLACEHOLDER");

    /// <summary>
    /// Created anew for each programming run; only its token leaves this class, inside
    /// ProgrammingCanStartEvent.
    /// </summary>
    private CancellationTokenSource _cancellationToken;

    // This dictionnary contains the COM port as key, and the id of the device connected to this COM port as value.
    private Dictionary<int, string> _COMPortDeviceIdPairings = new();

    /// <summary>
    /// One row per LATS device, rebuilt by SetDeviceSelectorRows; filtering, selection and COM-port
    /// pairing change these row objects in place.
    /// </summary>
    private List<ProgramDeviceRowComponent.DeviceSelectorRow> _deviceSelectorRows = new();
    /// <summary>
    /// SelectFilter leaves at most one of these selected, and OnProgrammingDevices needs exactly
    /// one through Single.
    /// </summary>
    private List<ModelSelectorRow> _modelSelectorRows { get; set; } = new();

    // This dictionnary contains the ids of the ongoing programming operations as key, and its programming status as value
    private Dictionary<string, ProgrammingStatus> _deviceIdsProgrammingStatus = new();

    /// <summary>
    /// Each filter that is false lets every row through; a true one keeps only rows with the
    /// matching property.
    /// </summary>
    private bool _filterForActive;
    private bool _filterForConnected;
    private bool _filterForUnprogrammed;

    private enum ProgrammingStatus
    {
        Ongoing,
        Success,
        Failure
    }

    /// <summary>
    /// Equality rests on ModelName only; IsSelected is a settable property so SelectFilter can flip
    /// it on the shared instance.
    /// </summary>
    private record ModelSelectorRow(string ModelName)
    {
        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// <code>true</code> if any programming operation is onging, <code>false</code> otherwise
    /// </summary>
    public bool _controlsDisabled => _deviceIdsProgrammingStatus.Any();

    /// <summary>
    /// The MTC counts as loaded once its IDU-model-to-CRC mapping has any entry; this gates both
    /// the model list and the device list.
    /// </summary>
    private bool _isMtcLoaded => !_mtc.IDUModelToCRCMapping.IsEmpty();

    /// <summary>
    /// Recomputed on every access; the Program button's disabled state, its count and the ids
    /// OnProgrammingDevices works on all come from it.
    /// </summary>
    private List<string> _deviceIdsToProgram => _deviceSelectorRows.Where(d => d.ReadyToProgram).Select(d => d.DeviceId).ToList();

    /// <summary>
    /// The three filters combine with AND: with Active and Connected both checked, a row shows only
    /// if it is active and has a COM port.
    /// </summary>
    private List<ProgramDeviceRowComponent.DeviceSelectorRow> _deviceSelectorRowsToDisplay =>
        _deviceSelectorRows
            .Where(r => !_filterForActive || _filterForActive && r.IsActive)
            .Where(r => !_filterForConnected || _filterForConnected && r.HasCOMPort)
            .Where(r => !_filterForUnprogrammed || _filterForUnprogrammed && !r.IsProgrammed)
            .ToList();

    private string Localize(string key) => Localizer.GetString(key);

    /// <summary>
    /// Sequence numbers are fixed per source position so the renderer can match elements between
    /// renders; loop bodies reuse the same numbers on every pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card d-flex w-100 h-100");
        builder.AddAttribute(2, CssScope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-title");
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "h5");
        builder.AddAttribute(7, CssScope);
        builder.AddContent(8, Localize("MTC_PROGRAMMATION_PANEL_TITLE"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body overflow-auto");
        builder.AddAttribute(12, CssScope);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "min-width:560px;");
        builder.AddAttribute(15, CssScope);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "grid d-flex");
        builder.AddAttribute(18, CssScope);

        // Model filter card
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card d-flex");
        builder.AddAttribute(21, "style", "width:170px;");
        builder.AddAttribute(22, CssScope);

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "card-title");
        builder.AddAttribute(25, CssScope);
        builder.OpenElement(26, "h5");
        builder.AddAttribute(27, CssScope);
        builder.AddContent(28, Localize("DEVICE_MODELS"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card-body model-filter-card pt-0");
        builder.AddAttribute(32, CssScope);
        if (_isMtcLoaded)
        {
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "list-group border-0 col-12 w-100");
            builder.AddAttribute(35, CssScope);
            foreach (var modelRow in _modelSelectorRows)
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "row pt-1 pb-1 model-filter-row");
                builder.AddAttribute(38, CssScope);
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "input-group w-100");
                builder.AddAttribute(41, CssScope);
                builder.OpenElement(42, "label");
                builder.AddAttribute(43, "class", "input-group-text w-100");
                builder.AddAttribute(44, CssScope);
                builder.AddContent(45, modelRow.ModelName);
                builder.AddMarkupContent(46, $"<span class=\"w-100\" {CssScope}></span>");
                builder.OpenElement(47, "input");
                builder.AddAttribute(48, "type", "radio");
                builder.AddAttribute(49, "name", "model-filter");
                // Each radio's handler captures its own row, so choosing a model calls
                // SelectFilter for it; the shared name "model-filter" makes the browser keep only
                // one radio checked.
                builder.AddAttribute(50, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, _ => SelectFilter(modelRow)));
                builder.AddAttribute(51, CssScope);
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Device filters
        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "card-deck");
        builder.AddAttribute(55, CssScope);
        // Each helper call uses sixteen numbers, from sequence to sequence+15, so starts of 56, 74
        // and 92 keep the three ranges apart.
        AddFilterCheckbox(builder, 56, "input-group filter-button mx-2", "SELECTED_DEVICE_MODEL_FILTER_LABEL",
            " this is very long text that should be removed", value => _filterForActive = value);
        AddFilterCheckbox(builder, 74, "input-group filter-button mx-2 mt-2", "CONNECTED_DEVICES_FILTER_LABEL",
            null, value => _filterForConnected = value);
        AddFilterCheckbox(builder, 92, "input-group filter-button mx-2 mt-2", "UNPROGRAMMED_DEVICES_MODEL_FILTER_LABEL",
            null, value => _filterForUnprogrammed = value);
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "device-model-instructions");
        builder.AddAttribute(110, CssScope);
        builder.AddContent(111, Localize("DEVICE_MODEL_INSTRUCTIONS"));
        builder.CloseElement();

        // Device list header
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "d-flex fw-bold mt-4");
        builder.AddAttribute(115, CssScope);
        // Each header label takes four sequence numbers, so starts five apart never overlap.
        AddHeaderLabel(builder, 116, "class", "com-labels", "COM_PORT");
        AddHeaderLabel(builder, 121, "class", "equal-labels", "DEVICE_ID");
        AddHeaderLabel(builder, 126, "class", "equal-labels", "DEVICE_MODEL");
        AddHeaderLabel(builder, 131, "class", "programmed-label", "PROGRAMMED");
        AddHeaderLabel(builder, 136, "style", "margin-left: 10px", "ACTION");
        builder.CloseElement();

        // Device list
        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "list-group border-0 col-12 w-100 mx-0");
        builder.AddAttribute(143, "style", "max-height: 580px;");
        builder.AddAttribute(144, CssScope);
        if (!_isMtcLoaded)
        {
            builder.OpenElement(145, "span");
            builder.AddAttribute(146, "class", "text-center text-lg-center opacity-75 my-4");
            builder.AddAttribute(147, CssScope);
            builder.AddContent(148, Localize("SELECT_MTC_FIRST"));
            builder.CloseElement();
        }
        else
        {
            // Each row component receives the row object itself, so changes it makes land in
            // _deviceSelectorRows, and its OnChange reruns COM-port pairing.
            foreach (var deviceSelectorRow in _deviceSelectorRowsToDisplay)
            {
                builder.OpenComponent<ProgramDeviceRowComponent>(149);
                builder.AddComponentParameter(150, "Model", deviceSelectorRow);
                builder.AddComponentParameter(151, "OnChange", EventCallback.Factory.Create<bool>(this, DeviceRowChanged));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Footer
        builder.OpenElement(153, "div");
        builder.AddAttribute(154, "class", "card-footer buttons");
        builder.AddAttribute(155, CssScope);
        builder.OpenElement(156, "button");
        builder.AddAttribute(157, "type", "button");
        builder.AddAttribute(158, "class", "btn btn-primary save");
        builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnProgrammingDevices));
        // Disabled when no row is ReadyToProgram; the number shown in brackets is the size of that
        // same list.
        builder.AddAttribute(160, "disabled", _deviceIdsToProgram.IsEmpty());
        builder.AddAttribute(161, CssScope);
        builder.AddContent(162, Localize("PROGRAM"));
        builder.AddContent(163, " (");
        builder.AddContent(164, _deviceIdsToProgram.Count);
        builder.AddContent(165, ")");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emits a labelled checkbox whose checked state is written into one filter field through
    /// setFilter; extraText follows the localized label only when it is not null.
    /// </summary>
    private void AddFilterCheckbox(RenderTreeBuilder builder, int sequence, string cssClass, string labelKey, string? extraText, Action<bool> setFilter)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, CssScope);
        builder.OpenElement(sequence + 3, "label");
        builder.AddAttribute(sequence + 4, "class", "input-group-text not-greyed w-100");
        builder.AddAttribute(sequence + 5, CssScope);
        builder.OpenElement(sequence + 6, "span");
        builder.AddAttribute(sequence + 7, "class", "filter-labels");
        builder.AddAttribute(sequence + 8, CssScope);
        builder.AddContent(sequence + 9, Localize(labelKey));
        if (extraText is not null)
        {
            builder.AddContent(sequence + 10, extraText);
        }
        builder.CloseElement();
        builder.OpenElement(sequence + 11, "input");
        builder.AddAttribute(sequence + 12, "type", "checkbox");
        builder.AddAttribute(sequence + 13, "class", "filter-checkbox");
        // A checkbox's change event carries its new checked state as a bool in Value; the new
        // filter value shows on the render that follows the handler.
        builder.AddAttribute(sequence + 14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args => setFilter((bool)args.Value!)));
        builder.AddAttribute(sequence + 15, CssScope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddHeaderLabel(RenderTreeBuilder builder, int sequence, string attributeName, string attributeValue, string labelKey)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, attributeName, attributeValue);
        builder.AddAttribute(sequence + 2, CssScope);
        builder.AddContent(sequence + 3, Localize(labelKey));
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to four bus events and keeps their tokens in SubscriptionTokens. It then sets
    /// each device context's Selected flag from its platform and publishes UIValueChangedEvent so
    /// other listeners see that selection.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        SubscriptionTokens.AddMany(new SubscriptionToken[]
        {
            GlobalEventBus.SubscribeAsync<DevicesChanged>(EventBusOnDevicesChanged),
            GlobalEventBus.SubscribeAsync<UpgradeUpdateChangedEvent>(EventBusOnUpgradeUpdateChanged),
            GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
            GlobalEventBus.SubscribeAsync<ProgrammingCompletedEvent>(OnProgramingCompleted),
        }
        );

        Manager.AllDeviceContexts
            .ForEach(dc => dc.Selected = IsDeviceSelected(dc));

        GlobalEventBus.Publish(UIValueChangedEvent.Empty);

        StateHasChanged();
    }

    private bool IsDeviceSelected(DeviceContext deviceContext)
    {
        // A device is selected only if its thermostat's platform, read as an int, is in the
        // allowed list; a missing thermostat gives 0, so it is selected only if that list holds 0.
        return Code.Constants.Configuration.CONFIGURATOR_ALLOWED_PLATFORM.Contains(deviceContext.Thermostat?.Platform.TryToInt() ?? 0);
    }

    /// <summary>
    /// Replaces the MTC and rebuilds the rows; if the new MTC has no LATS, the rows built for the
    /// last one stay in place.
    /// </summary>
    public async void SetMtc(Mtc mtc)
    {
        _mtc = mtc;

        SetDeviceSelectorRows();

        await StateHasChangedAsync();
    }

    private async void SetDeviceSelectorRows()
    {
        if (_mtc.LATS is not null)
        {
            // Duplicates are removed before sorting, so each model appears once in the radio list,
            // in name order.
            _modelSelectorRows = _mtc.LATS.Devices
                .Select(d => d.DeviceModel)
                .Distinct()
                .OrderBy(d => d)
                .Select(m => new ModelSelectorRow(m)).ToList();

            // Rows sort by model name, then unprogrammed before programmed; only the exact value
            // "Y" in the LATS Programmed field counts as programmed.
            _deviceSelectorRows = _mtc.LATS.Devices
                .Select(d => new ProgramDeviceRowComponent.DeviceSelectorRow(d.DeviceId, d.DeviceModel, d.IDUModel)
                {
                    IsProgrammed = d.Programmed == "Y"
                })
                .OrderBy(d => d.ModelName)
                .ThenBy(d => d.IsProgrammed)
                .ToList();

            // Unprogrammed rows start selected and programmed rows start unselected; SelectFilter
            // applies the same rule again.
            _deviceSelectorRows.ForEach(dr => dr.IsSelected = !dr.IsProgrammed);

            UpdateDeviceCOMPorts();
        }

        await StateHasChangedAsync();
    }

    /// <summary>
    /// Handler for a row's OnChange; the bool it receives is ignored, and pairing is simply
    /// recomputed.
    /// </summary>
    private async Task DeviceRowChanged()
    {
        UpdateDeviceCOMPorts();
        await StateHasChangedAsync();
    }

    /// <summary>
    /// Here, 3 lists are used:<br/>
    /// - one of Device Ids (a 10-character string unique to each device, usually noted on the device label). This is
    /// the id we are interested in because each device must be programmed only once, and its id is the only unique
    /// information we have about it. This is our primary list<br/>
    /// - one of COM ports. At this moment our primary list is void, and we only know the devices connected to each COM
    /// port. We use our list to fill our primary list everywhere we find the value of the association of some
    /// COM port and its associated device<br/>
    /// - and finally, we use the model number in a third list to determine the COM ports that are not already paired with
    /// device Id, which means they are newly connected.
    /// </summary>
    private void UpdateDeviceCOMPorts()
    {
        // Every row loses its DeviceContext first, so a row keeps one only if this pass gives it
        // one again; PairedCOMPort is not reset here.
        _deviceSelectorRows.ForEach(dr => dr.DeviceContext = null);

        // Contexts are keyed by COM port so each port found below can be mapped back to its device
        // context.
        var allDeviceComPorts = Manager.SelectedDeviceContexts
            .ToDictionary(dc => dc.SerialPortComm.Port, dc => dc);

        var selectedDeviceComPorts = Manager.SelectedDeviceContexts
            .Select(dc => dc.SerialPortComm.Port);

        try
        {
            // A port already paired with a device id hands its context to that id's row. An
            // unpaired port goes to the first active, selected row still without a context. For
            // example, with two unpaired ports and active, selected rows A then B, the first port
            // visited goes to A and the next to B.
            allDeviceComPorts.Keys.ForEach(comPort =>
            {
                // First, we check whether this COM port has already been paired with any device Id
                if (_COMPortDeviceIdPairings.TryGetValue(comPort, out var deviceIdAssociatedToThisComPort))
                {
                    // SingleOrDefault throws if two rows share a device id; the catch below logs
                    // that and the loop stops.
                    var deviceSelectorRow = _deviceSelectorRows.SingleOrDefault(dr => dr.DeviceId == deviceIdAssociatedToThisComPort);
                    if (deviceSelectorRow is not null)
                    {
                        // The COM port had already been associated with the device id,
                        if (selectedDeviceComPorts.Contains(comPort))
                        {
                            deviceSelectorRow.DeviceContext = allDeviceComPorts[comPort];
                        }
                        // The paired port is recorded on the row even when that port is not among
                        // the selected contexts.
                        deviceSelectorRow.PairedCOMPort = comPort;
                    }
                }
                else
                {
                    // Otherwise, the COM port is assigned to the first active and selected device that has no
                    // device context yet
                    var deviceSelectorRow = _deviceSelectorRows
                        .Where(dr => dr.IsActive && dr.IsSelected)
                        .FirstOrDefault(dr => dr.DeviceContext == null);

                    if (deviceSelectorRow is not null)
                    {
                        deviceSelectorRow.DeviceContext = allDeviceComPorts[comPort];
                    }
                }
            });
        }
        catch (Exception e)
        {
            // Rows handled before the exception keep the contexts given to them.
            _logger.LogException(e);
        }
    }

    /// <summary>
    /// Empties the MTC, models and rows; the COM-port pairings and any programming status are kept.
    /// </summary>
    public async void ClearMtc()
    {
        _mtc = Mtc.Empty;
        _modelSelectorRows = new();
        _deviceSelectorRows = new();

        await StateHasChangedAsync();
    }

    private async void OnProgrammingDevices()
    {
        try
        {
            _logger.ObjLogInfo(this, _deviceIdsToProgram.ToJson()!);

            // Single throws unless exactly one model row is selected; before the first radio click
            // none is, so the catch shows the error toast.
            var deviceModel = _modelSelectorRows.Single(r => r.IsSelected).ModelName;

            // Only ready rows of the chosen model give IDU models, and Distinct means one contract
            // request per IDU model even when several devices share it.
            var iduModelsInMtc = _mtc.LATS!.Devices
                .Where(d => d.DeviceModel == deviceModel && _deviceIdsToProgram.Contains(d.DeviceId))
                .Select(d => d.IDUModel)
                .Distinct();

            Dictionary<string, UploaderContractSaveRestore> contracts = new();

            foreach (var iduModel in iduModelsInMtc)
            {
                var result = await _mtcLoader.GetUploaderContractFromIduModel(_mtc, iduModel);

                if (result.IsFailure)
                {
                    // Returning here leaves statuses and pairings unchanged and publishes nothing,
                    // so no run starts.
                    DisplayToast("ERROR_START_PROGRAMMING_MTC", BSColor.Danger);
                    return;
                }

                contracts.Add(iduModel, result.Value);
            }

            // Set the programming status of each concerned device to "Ongoing"
            _deviceIdsProgrammingStatus =
                _deviceIdsToProgram.ToDictionary(id => id, id => ProgrammingStatus.Ongoing);

            // Clears each row's result from the previous run before the new one starts.
            _deviceSelectorRows
                .ForEach(r => r.IsLastRunSuccess = null);

            // Make sure that the ids concerned by the programming process are in the device Id - COM port pairings
            _deviceSelectorRows
                .Where(d => d.ReadyToProgram)
                .ForEach(dr =>
                {
                    // Recording the pairing makes later UpdateDeviceCOMPorts passes give this
                    // port's context back to this device id; any earlier id for the port is
                    // overwritten.
                    _COMPortDeviceIdPairings[dr.COMPort!.Value] = dr.DeviceId;
                    dr.PairedCOMPort = dr.COMPort.Value;
                });

            _cancellationToken = new CancellationTokenSource();
            // The programming itself runs in bus subscribers, which get the contracts keyed by IDU
            // model, the LATS and the token, and report back through ProgrammingCompletedEvent.
            GlobalEventBus.Publish(ProgrammingCanStartEvent.Create(contracts, _mtc.LATS!, _cancellationToken.Token));
        }
        catch (Exception e)
        {
            _logger.LogException(e);
            DisplayToast("ERROR_START_PROGRAMMING_MTC", BSColor.Danger);
        }

        await StateHasChangedAsync();
    }

    /// <summary>
    /// This block of code updates the status of some devices from <code>_deviceIdsProgrammingStatus[]</code> everytime
    /// any thermostat finishes (succesfully or not) its programming process. Then, when all the devices have finished
    /// the programming process, it displays a message (success or failure) depending on the outcome of the last
    /// programming process ran.
    /// </summary>
    private async Task OnProgramingCompleted(ProgrammingCompletedEvent e)
    {
        // Before the status update, the device is marked "Y" in the LATS whatever its outcome, and
        // Single throws if the event's id is not in the LATS exactly once.
        bool isAllProgrammed = false;

        // Update the "Programmed" property of the current Device
        _mtc.LATS!.Devices.Single(d => d.DeviceId == e.DeviceId).Programmed = "Y";

        // The lock makes the status update and the all-finished check one step, so a handler
        // running after another sees its update. For two devices, the first event sees one still
        // Ongoing and returns; only the second goes on.
        lock (_deviceIdsProgrammingStatus)
        {
            // Here, we update the status of the programming operation associated to the current device id.
            _deviceIdsProgrammingStatus[e.DeviceId] = e.IsSuccess
                ? ProgrammingStatus.Success
                : ProgrammingStatus.Failure;

            // For example, statuses Success, Ongoing and Failure give false, so nothing more
            // happens until the Ongoing one reports.
            isAllProgrammed = _deviceIdsProgrammingStatus.All(ds => ds.Value != ProgrammingStatus.Ongoing);
        }

        if (!isAllProgrammed)
            return;

        // Save LATS in Mtc
        _mtcLoader.UpdateLATS(_mtc.LATS!, _mtc.LoadedMTCMapPath);

        // Every row in the run becomes IsProgrammed, failed ones too, matching the "Y" written
        // into the LATS above.
        _deviceSelectorRows
            .Where(dr => _deviceIdsProgrammingStatus.ContainsKey(dr.DeviceId))
            .ForEach(dr => dr.IsProgrammed = true);

        // A single Failure among the statuses turns the success toast into the warning toast.
        if (_deviceIdsProgrammingStatus.Values.All(v => v == ProgrammingStatus.Success))
        {
            DisplayToast("PROGRAMMING_COMPLETED", BSColor.Success);
        }
        else
        {
            DisplayToast("PROGRAMMING_COMPLETED_WITH_ERRORS", BSColor.Warning);
        }

        // Clear all status
        _deviceIdsProgrammingStatus = new();

        // Runs after the status map has been emptied, so _controlsDisabled already reads false
        // when the parent is told.
        await OnDeviceProgramCompleted.InvokeAsync();
        await StateHasChangedAsync();
    }

    /// <summary>
    /// Sets only the row's selection flag; unlike SelectFilter it does not rerun COM-port pairing.
    /// </summary>
    private void SelectDevice(bool value, ProgramDeviceRowComponent.DeviceSelectorRow deviceSelectorRow)
    {
        deviceSelectorRow.IsSelected = value;
    }

    private async void SelectFilter(ModelSelectorRow modelSelectorRow)
    {
        // Clearing every row first keeps at most one model selected, which OnProgrammingDevices
        // relies on.
        _modelSelectorRows.ForEach(r => r.IsSelected = false);
        modelSelectorRow.IsSelected = true;

        // Lazy and holding only the clicked model, so exactly one model's rows become active.
        var models = _modelSelectorRows.Where(m => m.IsSelected).Select(m => m.ModelName);

        _deviceSelectorRows.ForEach(d =>
        {
            d.IsActive = models.Contains(d.ModelName);
            // Selection is reset to the unprogrammed rows whenever the model changes, dropping any
            // choices made on the rows.
            d.IsSelected = !d.IsProgrammed;
        });

        // Active and selected flags decide which rows unpaired ports may go to, so pairing must
        // run again after they change.
        UpdateDeviceCOMPorts();

        await StateHasChangedAsync();
    }

    private async Task EventBusOnUpgradeUpdateChanged(UpgradeUpdateChangedEvent evt)
    {
        // Device selection may have changed with the upgrade state, so contexts are matched to
        // rows again.
        UpdateDeviceCOMPorts();
        await StateHasChangedAsync();
    }

    private async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt)
    {
        // A changed COM-port selection changes Manager.SelectedDeviceContexts, which pairing
        // reads.
        UpdateDeviceCOMPorts();

        await StateHasChangedAsync();
    }

    private async Task EventBusOnDevicesChanged(DevicesChanged e)
    {
        if (e.Added.Any())
        {
            // Only contexts on newly added ports get the platform rule, so selections already made
            // on other ports stay as they are.
            var newPorts = e.Added.Select(deviceId => deviceId.Port);

            Manager.AllDeviceContexts
                .Where(dc => newPorts.Contains(dc.Port))
                .ForEach(dc => dc.Selected = IsDeviceSelected(dc));

            // Published only when devices were added, so other listeners see the new selection.
            GlobalEventBus.Publish(UIValueChangedEvent.Empty);
        }

        if (e.Removed.Any())
        {
            // Removing the pairing means a new device on the same port is later treated as
            // unpaired and goes to the next free active row.
            e.Removed
                .Select(deviceId => deviceId.Port)
                .ForEach(comPort =>
                {
                    // Remove the removed COM port from the "device Id - COM port" pairings
                    _COMPortDeviceIdPairings.Remove(comPort);

                    // SingleOrDefault throws if two rows hold the same paired port.
                    var deviceSelectorRow = _deviceSelectorRows.SingleOrDefault(dr => dr.PairedCOMPort == comPort);
                    if (deviceSelectorRow is not null)
                    {
                        deviceSelectorRow.PairedCOMPort = null;
                    }
                });
        }

        // Runs whether devices were added, removed or neither, so rows always match the current
        // device contexts.
        UpdateDeviceCOMPorts();

        await StateHasChangedAsync();
    }
}
