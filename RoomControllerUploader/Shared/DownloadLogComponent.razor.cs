/*
 * Shows one device's log download as a card with its port, a progress bar and the package's steps
 * with their states. Nothing runs until the global event bus delivers
 * ControlFlowCanStartDownloadLog. The handler then clones that package's steps, names the log file
 * and runs a ControlFlow. The flow's callbacks push progress, hold state and step changes into the
 * Progress child and re-render the card. When processing returns, it publishes
 * ControlFlowStepCompleted for this device.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using RoomControllerUploader.Code;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;

namespace RoomControllerUploader.Shared;

public class DownloadLogComponent : BaseComponent
{
    [Parameter] 
    public TelroFen.Lib.Devices.DeviceContext DeviceContext { get; set; }
    
    private IList<PackageStep> _packageSteps;
    /// <summary>
    /// Assigned by the component reference capture during rendering, so it is set only once the
    /// card has rendered; the control flow callbacks write to it.
    /// </summary>
    private Progress _progress; // reference to upload progress component.
    /// <summary>
    /// Read from configuration each time a download starts; when true, a step that has a Duration
    /// also shows its seconds.
    /// </summary>
    private bool _debugShowDuration = false;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header d-flex");
        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "port");
        builder.AddContent(6, DeviceContext.SerialPortComm.Port.ToSimplePort());
        builder.CloseElement();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "upload-progress");
        builder.OpenComponent<Progress>(9);
        builder.AddComponentReferenceCapture(10, component => _progress = (Progress)component);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card-body");
        builder.OpenElement(13, "ul");
        builder.AddAttribute(14, "class", "list-group row");
        // Before the first start event the list is null, so the card renders an empty list.
        if ((_packageSteps?.Count ?? 0) > 0)
        {
            foreach (PackageStep step in _packageSteps)
            {
                builder.OpenElement(15, "li");
                builder.AddAttribute(16, "class", "list-group-item");
                builder.OpenElement(17, "i");
                builder.AddAttribute(18, "class", HtmlExtensions.CssClass(step.State) + " icon");
                builder.CloseElement();
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "description");
                builder.AddContent(21, (string)Localizer.GetString(HtmlExtensions.ResourceKey(step.Type)));
                builder.CloseElement();
                if (_debugShowDuration && step.Duration.HasValue)
                {
                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "duration");
                    // Formatted to one decimal place, so a 2.34 s duration shows as "2.3" followed
                    // by the localized seconds label.
                    builder.AddContent(24, $"{step.Duration.Value.TotalSeconds:0.0}");
                    builder.AddContent(25, " ");
                    builder.AddContent(26, (string)Localizer.GetString("IDS_SECONDS"));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }
    
    protected override void OnInitialized()
    {
        // The token is kept in the base class's SubscriptionTokens collection.
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<ControlFlowCanStartDownloadLog>(EventOnControlFlowCanStartDownloadLog));
        base.OnInitialized();
    }


    private async Task EventOnControlFlowCanStartDownloadLog(ControlFlowCanStartDownloadLog evt)
    {
        _debugShowDuration = Configuration.Debug.DisplayStepDuration;
        // The list rendered and processed from here on is the one CloneSteps returns. The Single
        // call below throws if it holds no Logs step or more than one. The log file name is the
        // simple port plus the local time in sortable "s" form (yyyy-MM-ddTHH:mm:ss) and ".log".
        _packageSteps = evt.Package.CloneSteps(evt.CancellationToken);

        // before using control flow object, customize the steps of the package.
        _packageSteps
            .Single(s => s.Type == PackageStepType.Logs)
            .CombineFilenameWithFolder($"{DeviceContext.SerialPortComm.Port.ToSimplePort()}-{DateTime.Now:s}.log");
        
        // load files and start donwload the seqouence steps.
        using ControlFlow flow = Manager.CreateControlFlow(DeviceContext,
            async ev => { await StateHasChangedAsync().ConfigureAwait(false); },
            async ev =>
            {
                // Progress arrives as a fraction, so 0.37 becomes 37 percent. Convert.ToInt32
                // rounds to the nearest integer, with ties going to the even one.
                await _progress.SetPercent(Convert.ToInt32(ev.Progress * 100)).ConfigureAwait(false);
            },
            async ev =>
            {
                // A step that reaches a terminal state resets the bar to 0. The bar is marked
                // successful only for Completed; CompletedWithError marks it unsuccessful.
                if (ev.Step.State.In(
                        PackageStepState.Completed, PackageStepState.CompletedWithError))
                {
                    await _progress.SetPercent(0).ConfigureAwait(false);
                    await _progress.SetSuccess(ev.Step.State == PackageStepState.Completed).ConfigureAwait(false);
                }

                await StateHasChangedAsync().ConfigureAwait(false);
            },
            async ev =>
            {
                await _progress.SetIsOnHold(ev.IsOnHold).ConfigureAwait(false);
                await StateHasChangedAsync().ConfigureAwait(false);
            },
            async ev => { await _progress.StepChanged().ConfigureAwait(false); await StateHasChangedAsync().ConfigureAwait(false); });

        // Awaiting keeps the flow alive until the steps are processed. The using declaration
        // disposes it when this method returns.
        await flow.ProcessPackageSteps(_packageSteps, evt.CancellationToken).ConfigureAwait(false);
        await StateHasChangedAsync().ConfigureAwait(false);
        // Sent after the final re-render so other listeners learn that this device's package has
        // been processed.
        GlobalEventBus.Publish(ControlFlowStepCompleted.Create(DeviceContext));
    }
}
