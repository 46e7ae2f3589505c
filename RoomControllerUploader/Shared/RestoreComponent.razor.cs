/*
 * Restores a saved thermostat contract onto this component's device when a RestoreCanStartEvent
 * arrives on the global event bus. The handler first checks the backup's model and database
 * revision against the device. If they match, it pushes the contract through the protocol, with
 * callbacks that drive the progress bar, track failed database points and write history events. A
 * rejected backup and a finished push both end by publishing RestoreCompleted for this device.
 */
using Microsoft.AspNetCore.Components;
using RoomControllerUploader.Code;
using Serilog;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.FM8.Models;
using System.ComponentModel;
using System.Text;

namespace RoomControllerUploader.Shared;

public partial class RestoreComponent : BaseComponent
{
    [Inject] private ILogger _logger { get; set; }
    [Inject] private IVLB_Protocol _protocol { get; set; }

    private Progress _progress;
    [Parameter] public TelroFen.Lib.Devices.DeviceContext DeviceContext { get; set; } = null!;
    /// <summary>
    /// Failed points keyed by numeric id, with an "id-name" value; a later success for the same
    /// point removes it, so only points whose last report was an error remain.
    /// </summary>
    private Dictionary<ushort, string> _failDbPoints = new();
    private int _progressCurrent = 0;
    private int _progressTotal = 0;
    private string _message = string.Empty;

    protected override void OnInitialized()
    {
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<RestoreCanStartEvent>(EventOnRestoreCanStart));
        base.OnInitialized();
    }

    private async Task EventOnRestoreCanStart(RestoreCanStartEvent evt)
    {
        // Clears counters, failures and bar state from an earlier restore before validating, so a
        // rejected backup does not show stale results.
        _progressCurrent = 0;
        _progressTotal = 0;
        _failDbPoints.Clear();
        await _progress.SetPercent(0);
        await _progress.SetSuccess(null);
        var restoredContract = evt.RestoredContract;

        // Models are compared as strings; on a mismatch the handler sets a message and still
        // publishes RestoreCompleted without pushing anything.
        if (restoredContract.Device.Model != DeviceContext.Thermostat.Model.ToString())
        {
            _message = (string)Localizer.GetString("IDS_CANT_USE_BACKUP_FROM_DIFFERENT_MODEL");
            await StateHasChangedAsync();
            GlobalEventBus.Publish(RestoreCompleted.Create(DeviceContext));
            return;
        }
        // Revisions are compared only when both sides have one; a missing revision on either side
        // lets the restore go on.
        if (restoredContract.Device.DbRev != null && DeviceContext.Thermostat.DbRev != null 
            && restoredContract.Device.DbRev != DeviceContext.Thermostat.DbRev.ToString())
        {
            _message = (string)Localizer.GetString("IDS_CANT_USE_BACKUP_FROM_FUTURE_VERSION");
            await StateHasChangedAsync();
            GlobalEventBus.Publish(RestoreCompleted.Create(DeviceContext));
            return;
        }
        _progressCurrent = 0;
        _progressTotal = 0;
        _failDbPoints.Clear();
        await _progress.SetPercent(0);
        await _progress.SetSuccess(null);
        // The callbacks are, in order: start (history entry with the point count), progress,
        // per-point success, per-point error and final result.
        await DeviceContext.PushThermostatContract(Configuration, _protocol, restoredContract, (context, count) =>
        {
            GlobalEventBus.Publish(new HistoryEvent(global::TelroFen.Lib.Events.HistoryEvenSeverity.Info, "IDS_SAVE_RESTORE_RESTORE_START", context.Port, count));
        }, async (context, current, of) =>
        {
            _progressCurrent = current;
            _progressTotal = of;
            // Integer percent: 3 of 8 gives 300/8 = 37, then 3700/100 = 37.
            await _progress.SetPercent((((current * 100) / of) * 100) / 100);
            await StateHasChangedAsync();
        }, (context, point) =>
        {
            _logger.Information($"Restore contract success: com{context.Port} DBPointID:{point.Id}");
            _failDbPoints.Remove((ushort)new UInt16Converter().ConvertFromString(point.Id));
        }, (context, point, status, requestData) =>
        {
            _logger.Error($"Restore contract error: {status} com{context.Port} DBPointID:{point.Id} request:{requestData.ToHex()} requestLiteral: {Encoding.UTF8.GetString(requestData)}");
            // AddOrUpdate keeps one entry per id, and a repeated failure replaces its text; the
            // history key ends with the status.
            _failDbPoints.AddOrUpdate((ushort)new UInt16Converter().ConvertFromString(point.Id), $"{point.Id}-{GetPointName(point.Id)}");
            GlobalEventBus.Publish(new HistoryEvent(global::TelroFen.Lib.Events.HistoryEvenSeverity.Error, $"IDS_SAVE_RESTORE_RESTORE_{status}", context.Port, point.Id, point.Min, point.Max, point.Value));
        }, async (context, result) =>
        {
            if (result.IsSuccess)
            {
                _message = (string)Localizer.GetString("IDS_SAVE_RESTORE_RESTORE_COMPLETED_WITHOUT_ERROR");
            }
            else
            {
                _message = (string)Localizer.GetString("IDS_SAVE_RESTORE_RESTORE_COMPLETED_WITH_ERROR");
            }
            await _progress.SetPercent(0);
            await _progress.SetSuccess(result.IsSuccess);
            await StateHasChangedAsync();
        });

        await StateHasChangedAsync();
        // Published once the push has been awaited, whatever its result.
        GlobalEventBus.Publish(RestoreCompleted.Create(DeviceContext));

        // Returns the point's localized name from the backup; any exception, such as First finding
        // no matching id, falls back to the id converted by FromHexStringValue to VLB_DB_ID text.
        string GetPointName(string looking_key)
        {
            try { return restoredContract?.Device?.DbPoints.First(x => x.Id == looking_key).Name.GetLanguage(Language); }
            catch (Exception) { return looking_key.FromHexStringValue<VLB_DB_ID, ushort>().ToString() ?? string.Empty; }
        }
    }
}
