/*
 * Gives every Blazor component of the app its injected services, a RefreshEvent subscription that
 * re-renders it, and helpers for toasts and two JavaScript calls. OnInitialized registers the
 * component with the running App, if there is one, and subscribes. Dispose unsubscribes every
 * token in SubscriptionTokens and then unregisters the component, so tokens that subclasses add to
 * that list are released as well. Subclasses that override either method need to call the base
 * version to keep this pairing.
 */
using BlazorStrap;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Redbus.Interfaces;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace RoomControllerUploader.Code;

/// <summary>
///     Base of the app's components: the shared services, the event-bus subscriptions released on dispose,
///     toasts and the JavaScript helpers of wwwroot/js/app.js.
/// </summary>
public abstract class BaseComponent : ComponentBase, IDisposable
{
    [Inject] protected ILocalizer Localizer { get; set; } = null!;
    [Inject] protected DeviceManager Manager { get; set; } = null!;
    [Inject] protected IEventBus GlobalEventBus { get; set; } = null!;
    [Inject] protected UploaderConfiguration Configuration { get; set; } = null!;
    [Inject] protected IJSRuntime JsRuntime { get; set; } = null!;
    [Inject] private IBlazorStrap BlazorStrap { get; set; } = null!;

    /// <summary>
    /// Holds the tokens returned by GlobalEventBus.Subscribe. Dispose unsubscribes each token in
    /// this list and then clears it.
    /// </summary>
    protected List<Redbus.SubscriptionToken> SubscriptionTokens { get; } = new();

    /// <summary>
    /// Read again on every access from the stored "language" preference, which defaults to "en",
    /// and converted with ToEnum.
    /// </summary>
    protected static ApplicationLanguage Language => Preferences.Default.Get("language", "en").ToEnum<ApplicationLanguage>();

    protected bool HasDevicesSelected => Manager.SelectedDeviceContexts.Count > 0;

    /// <summary>
    /// HasDevicesSelected has to be checked first, because All over an empty selection would return
    /// true.
    /// </summary>
    protected bool IsValidForWifiUpload => HasDevicesSelected
        && Manager.SelectedDeviceContexts.All(d => d.Thermostat.WifiStatus == WifiStatus.PresentAuthenticated);

    protected override void OnInitialized()
    {
        (Application.Current as App)?.RegisterComponent(this);
        // The handler goes through StateHasChangedAsync, so a RefreshEvent published on any thread
        // re-renders through the component's dispatcher.
        SubscriptionTokens.Add(GlobalEventBus.Subscribe<RefreshEvent>(_ => StateHasChangedAsync()));
        base.OnInitialized();
    }

    protected Task StateHasChangedAsync() => InvokeAsync(StateHasChanged);

    protected void DisplayToast(string resourceKey, BSColor color)
        => BlazorStrap.Toaster.Add(null, Localizer.GetString(resourceKey), o => o.Color = color);

    protected Task JsFocusControl(string elementId) => JsRuntime.InvokeVoidAsync("TelroFen.FocusControl", elementId).AsTask();

    protected Task JsScrollBottom(string elementId) => JsRuntime.InvokeVoidAsync("TelroFen.ScrollBottom", elementId).AsTask();

    public virtual void Dispose()
    {
        SubscriptionTokens.ForEach(GlobalEventBus.Unsubscribe);
        SubscriptionTokens.Clear();
        (Application.Current as App)?.UnregisterComponent(this);
        GC.SuppressFinalize(this);
    }
}
