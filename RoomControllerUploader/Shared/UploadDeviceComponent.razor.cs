/*
 * Runs an upload to the device when a ControlFlowCanStartUploadEvent arrives. The event's package
 * is cloned and prepared for this device, and its steps are cloned with the event's cancellation
 * token. A control flow from Manager then processes the steps, with callbacks that update the
 * progress bar, the hold state and rendering. ControlFlowStepCompleted is published when the steps
 * finish, or at once when there are none.
 */
using Microsoft.AspNetCore.Components;
using RoomControllerUploader.Code;
using Serilog;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;

namespace RoomControllerUploader.Shared;

public partial class UploadDeviceComponent : BaseComponent
{
    [Inject] private ILogger _logger { get; set; }

    private IList<PackageStep>? _packageSteps;
    private Progress _progress;

    [Parameter] public TelroFen.Lib.Devices.DeviceContext DeviceContext { get; set; } = null!;

    private bool _debugShowDuration = false;

    protected override void OnInitialized()
    {
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<ControlFlowCanStartUploadEvent>(EventOnControlFlowCanStartUpload));

        base.OnInitialized();
    }

    private async Task EventOnControlFlowCanStartUpload(ControlFlowCanStartUploadEvent evt)
    {
        try
        {
            _debugShowDuration = Configuration.Debug.DisplayStepDuration;
            // clone packages steps
            var package = evt.Package.Clone();
            await package.Prepare(DeviceContext).ConfigureAwait(false);

            _packageSteps = package.CloneSteps(evt.CancellationToken);
            // An empty step list counts as success: the bar is reset, marked successful and
            // completion is published without creating a flow.
            if(_packageSteps.IsEmpty())
            {
                await _progress.SetPercent(0).ConfigureAwait(false);
                await _progress.SetSuccess(true).ConfigureAwait(false);
                GlobalEventBus.Publish(ControlFlowStepCompleted.Create(DeviceContext));
                return;
            }

            // The callbacks are, in order: state change, progress, step state, on-hold and before
            // each step; using disposes the flow once processing returns or throws.
            using var flow = Manager.CreateControlFlow(DeviceContext, async ev =>
           {
               await StateHasChangedAsync().ConfigureAwait(false);
           }, async ev =>
           {
               // NaN progress is skipped; otherwise the fraction becomes a percent, so 0.42 gives
               // 42.
               if (float.IsNaN(ev.Progress) == false)
               {
                   await _progress.SetPercent(Convert.ToInt32(ev.Progress * 100)).ConfigureAwait(false);
               }
           }, async ev =>
           {
               // Only finished steps set the success flag, and CompletedWithError marks it false.
               if (ev.Step.State.In(PackageStepState.Completed, PackageStepState.CompletedWithError))
               {
                   await _progress.SetPercent(0).ConfigureAwait(false);
                   await _progress.SetSuccess(ev.Step.State == PackageStepState.Completed).ConfigureAwait(false);
               }

               await StateHasChangedAsync().ConfigureAwait(false);
           }, async ev => 
           {
               _logger.Error($"[com{DeviceContext.Port}] ActionControlFlowOnHoldEvent {ev.IsOnHold}");
               await _progress.SetIsOnHold(ev.IsOnHold).ConfigureAwait(false);
           }, async e => 
           {
               _logger.Error($"[com{DeviceContext.Port}] BeforeEachStepCallBack");
               await _progress.StepChanged().ConfigureAwait(false);
           });
            await flow.ProcessPackageSteps(_packageSteps, evt.CancellationToken).ConfigureAwait(false);
            await StateHasChangedAsync().ConfigureAwait(false);
            // publish completed event
            GlobalEventBus.Publish(ControlFlowStepCompleted.Create(DeviceContext));
        }
        catch (Exception ex)
        {
            // Exceptions are only logged here, and this path publishes no
            // ControlFlowStepCompleted.
            _logger.Error($"Cannot complete upload to device: {DeviceContext.Port}");
            _logger.LogException(ex);
        }
    }
}
