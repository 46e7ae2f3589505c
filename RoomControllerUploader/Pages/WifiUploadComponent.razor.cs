/*
 * Runs a Wi-Fi settings upload to the selected devices whose thermostat reports
 * PresentAuthenticated Wi-Fi status. The upload button opens a static modal listing one
 * WifiUploadDeviceComponent per such device, then publishes WifiCanStartUploadEvent with a new
 * cancellation token. WifiUploadDeviceCompletedEvent messages mark devices done in
 * _completedDeviceContexts until none is pending, which enables Close. SetUploadDisabled
 * recomputes the button state whenever Wi-Fi values, the restored configuration or the port
 * selection change. The serial port monitor stays paused from the start of an upload until
 * CloseUploadModal.
 */
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Redbus.Interfaces;
using RoomControllerUploader.Code;
using RoomControllerUploader.Shared;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelroFen.Lib.Exceptions;

namespace RoomControllerUploader.Pages;

public class WifiUploadComponent : BaseComponent
{
    private BSModal _modalUpload;

    private bool _canCancel;
    private bool _readyToUpload;
    private bool _canCloseModal;

    private CancellationTokenSource _cancellationToken;
    private bool _uploadDisabled = true;
    /// <summary>
    /// Null until the first upload. After that it holds one entry per authenticated device in the
    /// run, which becomes true once that device has completed.
    /// </summary>
    private Dictionary<DeviceContext, bool> _completedDeviceContexts;
    [Inject] private SerialPortMonitor SerialPortMonitor { get; set; }
    
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");

        builder.AddAttribute(2, "disabled", 
            _uploadDisabled);
       
        builder.AddAttribute(3, "class", "btn btn-primary");
        builder.AddAttribute(4, "onclick", 
            Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                OnUploadAction));
        builder.AddContent(5, Localizer.GetString("IDS_BTN_UPLOAD"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n\r\n");
        builder.OpenComponent<BlazorStrap.V5.BSModal>(7);
        builder.AddComponentParameter(8, "IsCentered", 
            true);
        builder.AddComponentParameter(9, "HasCloseButton", 
            false);
        builder.AddComponentParameter(10, "AllowScroll", 
            false);
        builder.AddComponentParameter(11, "IsStaticBackdrop", 
            true);
        builder.AddAttribute(12, "Header",
            (Microsoft.AspNetCore.Components.RenderFragment)((header) => {
                header.OpenElement(13, "span");
                header.AddContent(14, Localizer.GetString("IDS_WIFI_UPLOAD_NOTICE"));
                header.CloseElement();
            }
        ));
        builder.AddAttribute(15, "Content",
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (content) => {
                if (_readyToUpload)
                {
                    // Rows come from a fresh query of the current selection on each render, not
                    // from _completedDeviceContexts.
                    foreach (var d in SelectedAuthenticatedWifiDeviceContexts)
                    {
                        content.OpenComponent<RoomControllerUploader.Shared.WifiUploadDeviceComponent>(16);
                        content.AddComponentParameter(17, "DeviceContext", 
                            d);
                        content.CloseComponent();
                    }   
                }
            }
        ));
        builder.AddAttribute(18, "Footer", 
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (footer) => {
                footer.OpenComponent<BlazorStrap.V5.BSButton>(19);
                footer.AddComponentParameter(20, "IsDisabled", 
                    !_canCancel);
                footer.AddComponentParameter(21, "Color", 
                    BlazorStrap.BSColor.Danger);
                footer.AddComponentParameter(22, "onclick", 
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        CancelUpload));
                footer.AddAttribute(23, "ChildContent", 
                    (Microsoft.AspNetCore.Components.RenderFragment)((child) => {
                        child.AddContent(24, Localizer.GetString("IDS_BUTTON_CANCEL"));
                    }
                ));
                footer.CloseComponent();
                footer.AddMarkupContent(25, "\r\n\r\n        ");
                footer.OpenComponent<BlazorStrap.V5.BSButton>(26);
                footer.AddComponentParameter(27, "IsDisabled", 
                    !_canCloseModal);
                footer.AddComponentParameter(28, "Color", 
                    BlazorStrap.BSColor.Primary);
                footer.AddComponentParameter(29, "onclick", 
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        CloseUploadModal));
                footer.AddAttribute(30, "ChildContent", 
                    (Microsoft.AspNetCore.Components.RenderFragment)((child) => {
                        child.AddContent(31, Localizer.GetString("IDS_BUTTON_CLOSE"));
                    }
                ));
                footer.CloseComponent();
            }
        ));
        builder.AddComponentReferenceCapture(32, (value) => {
            _modalUpload = (BlazorStrap.V5.BSModal)value;
        }
        );
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Three of the four handlers just recompute the button state; the restored-configuration
        // handler discards its event argument.
        SubscriptionTokens.AddMany([
            GlobalEventBus.SubscribeAsync<WifiUploadDeviceCompletedEvent>(EventBusOnWifiUploadDeviceCompleted),
            GlobalEventBus.SubscribeAsync<UIWifiValueChangedEvent>(EventBusOnUIWifiValueChanged),
            GlobalEventBus.SubscribeAsync<WifiConfigurationRestoredEvent>(_ => SetUploadDisabled()),
            GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
        ]);

        base.OnInitialized();
    }

    /// <summary>
    /// Re-evaluated on every access: it filters the manager's selection to PresentAuthenticated
    /// devices and copies them into a new array. With three selected devices of which two are
    /// authenticated, both the modal and the run get two entries.
    /// </summary>
    public IReadOnlyCollection<DeviceContext> SelectedAuthenticatedWifiDeviceContexts => 
        Manager.SelectedDeviceContexts.Where(d => d.Thermostat.WifiStatus == WifiStatus.PresentAuthenticated).ToArray();
    
    private async Task OnUploadAction()
    {
        // A failing Wi-Fi configuration turns the click into a no-op, so nothing is paused, shown
        // or published.
        var result = Configuration.Wifi.Validate();
        
        if (result.IsFailure)
        {
            return;
        }

        // The modal is shown before the flags are set, and the following StateHasChangedAsync is
        // what renders the device rows inside it.
        SerialPortMonitor.PauseMonitor();
        await _modalUpload.ShowAsync();
        _readyToUpload = true;
        _canCancel = true;
        _uploadDisabled = true;
        await StateHasChangedAsync();

        // Every authenticated device starts as not completed. The token source is created fresh,
        // and its token travels with the start event so CancelUpload can stop this run.
        _completedDeviceContexts = SelectedAuthenticatedWifiDeviceContexts.ToDictionary(x => x, x => false);

        _cancellationToken = new CancellationTokenSource();
        GlobalEventBus.Publish(WifiCanStartUploadEvent.Create(_cancellationToken.Token));
    }
    
    private async Task EventBusOnWifiUploadDeviceCompleted(WifiUploadDeviceCompletedEvent evt)
    {
        // No flag gates this handler, so every completion event is recorded. The indexer setter
        // adds a device that was not in the run as completed.
        _completedDeviceContexts[evt.DeviceContext] = true;
        
        if (_completedDeviceContexts.Any(x => x.Value is false))
        {
            await StateHasChangedAsync();
            return;
        }
        
        // Once no device is pending, Upload and Close are enabled and Cancel is disabled.
        _uploadDisabled = false;
        _canCloseModal = true;
        _canCancel = false;
        await StateHasChangedAsync();
    }

    private void CancelUpload()
    {
        _canCancel = false;
        // There is no null check here, since Cancel is enabled only after OnUploadAction has
        // created the token source.
        _cancellationToken.Cancel();
    }
    
    private async Task CloseUploadModal()
    {
        // The ports come from the current authenticated selection, recomputed here, rather than
        // from the run's dictionary keys.
        SerialPortMonitor.ClearPorts(SelectedAuthenticatedWifiDeviceContexts.Select(x => x.Port));
        SerialPortMonitor.ResumeMonitor();
        _canCloseModal = false;
        _readyToUpload = false;
        // Clearing the dictionary ends this run's bookkeeping; the next OnUploadAction builds a
        // new one.
        _completedDeviceContexts.Clear();
        await _modalUpload.HideAsync();
    }

    private async Task EventBusOnUIWifiValueChanged(UIWifiValueChangedEvent e)
    {
        await SetUploadDisabled();
    }

    private async Task EventBusOnComPortSelectionChanged(ComPortSelectionChangedEvent evt)
    {
        await SetUploadDisabled();
    }

    private async Task SetUploadDisabled()
    {
        var result = Configuration.Wifi.Validate();
        // The button is disabled when IsValidForWifiUpload is false, when no selected device is
        // authenticated, or when Wi-Fi validation fails. For example, two authenticated devices
        // with a failing configuration still leave it disabled.
        _uploadDisabled = !IsValidForWifiUpload || !SelectedAuthenticatedWifiDeviceContexts.Any() || result.IsFailure;
        await StateHasChangedAsync();
    }
}
