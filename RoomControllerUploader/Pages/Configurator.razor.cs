/*
 * Lays out the configurator page as three columns: a port panel restricted to configurator
 * devices, a LATSComponent and a LATSProgrammerComponent, plus a full-page overlay. The page
 * relays events between the two LATS children: an Mtc loaded or cleared in LATSComponent is passed
 * to or cleared from the programmer, and a finished programming run is reported back to
 * LATSComponent. _isProgramming controls the overlay. It is set when a ProgrammingCanStartEvent
 * arrives on the global event bus and cleared after completion, so the overlay stays visible for
 * the whole programming run.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using RoomControllerUploader.Code;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders.LG;
using ILogger = Serilog.ILogger;

namespace RoomControllerUploader.Pages;

[Route("/Configurator")]
public class Configurator : BaseComponent
{
    /// <summary>
    /// Added as a valueless attribute on every element built here, so that style rules keyed on
    /// this attribute match the generated markup.
    /// </summary>
    private const string ScopeAttribute = "b-86lzxs7fm4";

    #region Properties

    /// <summary>
    /// Filled by the reference capture when the programmer component renders; the event handlers
    /// call through it.
    /// </summary>
    private LATSProgrammerComponent _latsProgrammerComponent;
    private LATSComponent _latsComponent;

    private bool _isProgramming { get; set; }

    [Inject]
    private ILogger _logger { get; set; }

    #endregion

    #region Rendering

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The current Language value is appended to the root class list, so styles can vary by
        // language.
        OpenScoped(builder, 0, "div", "index grid lang d-flex " + Language.ToString());

        OpenScoped(builder, 3, "div", "mx-2 mt-4 col-4 d-flex flex-column h-100");
        builder.OpenComponent<PortComComponent>(6);
        builder.AddComponentParameter(7, "OnlyConfiguratorDevices", true);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(8, "\r\n\r\n    ");

        OpenScoped(builder, 9, "div", "col-4 d-flex flex-column h-100");
        OpenScoped(builder, 12, "div", "card mx-2 mt-4 h-100");
        OpenScoped(builder, 15, "div", "card-body d-flex");
        OpenScoped(builder, 18, "div", "d-flex flex-column w-100");
        builder.OpenComponent<LATSComponent>(21);
        builder.AddComponentParameter(22, "OnMtcLoad", EventCallback.Factory.Create<Mtc>(this, HandleMtcLoad));
        builder.AddComponentParameter(23, "OnMtcClear", EventCallback.Factory.Create<Mtc>(this, HandleMtcClear));
        builder.AddComponentReferenceCapture(24, component => _latsComponent = (LATSComponent)component);
        builder.CloseComponent();
        // Closes the four divs opened just above; the count must match the OpenScoped calls that
        // precede it.
        CloseElements(builder, 4);

        builder.AddMarkupContent(25, "\r\n\r\n    ");

        OpenScoped(builder, 26, "div", "mx-2 col-4 d-flex flex-column h-100");
        OpenScoped(builder, 29, "div", "card mx-2 mt-4 h-100");
        OpenScoped(builder, 32, "div", "card-body d-flex h-100");
        OpenScoped(builder, 35, "div", "d-flex flex-column w-100 h-100");
        builder.OpenComponent<LATSProgrammerComponent>(38);
        builder.AddComponentParameter(39, "OnDeviceProgramCompleted", EventCallback.Factory.Create<Mtc>(this, HandleProgramDeviceCompleted));
        builder.AddComponentReferenceCapture(40, component => _latsProgrammerComponent = (LATSProgrammerComponent)component);
        builder.CloseComponent();
        CloseElements(builder, 4);

        builder.AddMarkupContent(41, "\r\n    ");

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "overlay");
        // Gives "display:block;" while programming and a bare ";" otherwise, so the overlay is
        // shown only during a run.
        builder.AddAttribute(44, "style", (_isProgramming ? "display:block" : "") + ";");
        builder.AddAttribute(45, ScopeAttribute);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Uses three sequence numbers (sequence, +1, +2), which is why successive calls in
    /// BuildRenderTree step by three.
    /// </summary>
    private static void OpenScoped(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
    {
        builder.OpenElement(sequence, elementName);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    private static void CloseElements(RenderTreeBuilder builder, int count)
    {
        for (var i = 0; i < count; i++)
            builder.CloseElement();
    }

    #endregion

    #region Lifecycle

    protected override Task OnInitializedAsync()
    {
        // The returned token is kept in SubscriptionTokens alongside the component's other
        // subscriptions.
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<ProgrammingCanStartEvent>(HandleProgramDeviceStarted));

        return base.OnInitializedAsync();
    }

    #endregion

    #region Event handlers

    private void HandleMtcLoad(Mtc mtc)
    {
        _latsProgrammerComponent.SetMtc(mtc);
    }

    private void HandleMtcClear()
    {
        _latsProgrammerComponent.ClearMtc();
    }

    private async Task HandleProgramDeviceCompleted()
    {
        // LATSComponent is told about completion before the overlay flag is cleared and the page
        // re-renders.
        await _latsComponent.OnMTCFinishedProgramming();

        _isProgramming = false;
        await StateHasChangedAsync();
    }

    private async Task HandleProgramDeviceStarted(ProgrammingCanStartEvent e)
    {
        _isProgramming = true;

        await StateHasChangedAsync();
    }

    #endregion

    #region Methods

    protected override void OnInitialized()
    {
        _logger.Error("Configurator.razor OnInitialized [START]");
        base.OnInitialized();
        _logger.Error("Configurator.razor OnInitialized [END]");
    }

    #endregion
}
