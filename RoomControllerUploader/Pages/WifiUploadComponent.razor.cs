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
    private Dictionary<DeviceContext, bool> _completedDeviceContexts;
    [Inject] private SerialPortMonitor SerialPortMonitor { get; set; }
    
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");

        __builder.AddAttribute(2, "disabled", 
            (bool)_uploadDisabled);
       
        __builder.AddAttribute(3, "class", "btn btn-primary");
        __builder.AddAttribute(4, "onclick", 
            Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                OnUploadAction));
        __builder.AddContent(5, Localizer.GetString("IDS_BTN_UPLOAD"));
        __builder.CloseElement();
        __builder.AddMarkupContent(6, "\r\n\r\n");
        __builder.OpenComponent<BlazorStrap.V5.BSModal>(7);
        __builder.AddComponentParameter(8, "IsCentered", 
            (object)(bool)(true));
        __builder.AddComponentParameter(9, "HasCloseButton", 
            (object)(bool)(false));
        __builder.AddComponentParameter(10, "AllowScroll", 
            (object)(bool)(false));
        __builder.AddComponentParameter(11, "IsStaticBackdrop", 
            (object)(bool)(true));
        __builder.AddAttribute(12, "Header",
            (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(13, "span");
                __builder2.AddContent(14, Localizer.GetString("IDS_WIFI_UPLOAD_NOTICE"));
                __builder2.CloseElement();
            }
        ));
        __builder.AddAttribute(15, "Content",
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (__builder2) => {
                if (_readyToUpload)
                {
                    foreach (var d in SelectedAuthenticatedWifiDeviceContexts)
                    {
                        __builder2.OpenComponent<RoomControllerUploader.Shared.WifiUploadDeviceComponent>(16);
                        __builder2.AddComponentParameter(17, "DeviceContext", 
                            (object)(DeviceContext)(d));
                        __builder2.CloseComponent();
                    }   
                }
            }
        ));
        __builder.AddAttribute(18, "Footer", 
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (__builder2) => {
                __builder2.OpenComponent<BlazorStrap.V5.BSButton>(19);
                __builder2.AddComponentParameter(20, "IsDisabled", 
                    (object)(bool)(!_canCancel));
                __builder2.AddComponentParameter(21, "Color", 
                    (object)(BlazorStrap.BSColor)(BlazorStrap.BSColor.Danger));
                __builder2.AddComponentParameter(22, "onclick", 
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        CancelUpload));
                __builder2.AddAttribute(23, "ChildContent", 
                    (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(24, Localizer.GetString("IDS_BUTTON_CANCEL"));
                    }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(25, "\r\n\r\n        ");
                __builder2.OpenComponent<BlazorStrap.V5.BSButton>(26);
                __builder2.AddComponentParameter(27, "IsDisabled", 
                    (object)(bool)(!_canCloseModal));
                __builder2.AddComponentParameter(28, "Color", 
                    (object)(BlazorStrap.BSColor)(BlazorStrap.BSColor.Primary));
                __builder2.AddComponentParameter(29, "onclick", 
                    Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                        CloseUploadModal));
                __builder2.AddAttribute(30, "ChildContent", 
                    (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(31, Localizer.GetString("IDS_BUTTON_CLOSE"));
                    }
                ));
                __builder2.CloseComponent();
            }
        ));
        __builder.AddComponentReferenceCapture(32, (__value) => {
            _modalUpload = (BlazorStrap.V5.BSModal)__value;
        }
        );
        __builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        SubscriptionTokens.AddMany([
            GlobalEventBus.SubscribeAsync<WifiUploadDeviceCompletedEvent>(EventBusOnWifiUploadDeviceCompleted),
            GlobalEventBus.SubscribeAsync<UIWifiValueChangedEvent>(EventBusOnUIWifiValueChanged),
            GlobalEventBus.SubscribeAsync<WifiConfigurationRestoredEvent>(_ => SetUploadDisabled()),
            GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventBusOnComPortSelectionChanged),
        ]);

        base.OnInitialized();
    }

    public IReadOnlyCollection<DeviceContext> SelectedAuthenticatedWifiDeviceContexts => 
        Manager.SelectedDeviceContexts.Where(d => d.Thermostat.WifiStatus == WifiStatus.PresentAuthenticated).ToArray();
    
    private async Task OnUploadAction()
    {
        var result = Configuration.Wifi.Validate();
        
        if (result.IsFailure)
        {
            return;
        }

        SerialPortMonitor.PauseMonitor();
        await _modalUpload.ShowAsync();
        _readyToUpload = true;
        _canCancel = true;
        _uploadDisabled = true;
        await StateHasChangedAsync();

        _completedDeviceContexts = SelectedAuthenticatedWifiDeviceContexts.ToDictionary(x => x, x => false);

        _cancellationToken = new CancellationTokenSource();
        GlobalEventBus.Publish(WifiCanStartUploadEvent.Create(_cancellationToken.Token));
    }
    
    private async Task EventBusOnWifiUploadDeviceCompleted(WifiUploadDeviceCompletedEvent evt)
    {
        _completedDeviceContexts[evt.DeviceContext] = true;
        
        if (_completedDeviceContexts.Any(x => x.Value is false))
        {
            await StateHasChangedAsync();
            return;
        }
        
        _uploadDisabled = false;
        _canCloseModal = true;
        _canCancel = false;
        await StateHasChangedAsync();
    }

    private void CancelUpload()
    {
        _canCancel = false;
        _cancellationToken.Cancel();
    }
    
    private async Task CloseUploadModal()
    {
        SerialPortMonitor.ClearPorts(SelectedAuthenticatedWifiDeviceContexts.Select(x => x.Port));
        SerialPortMonitor.ResumeMonitor();
        _canCloseModal = false;
        _readyToUpload = false;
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
        _uploadDisabled = !IsValidForWifiUpload || !SelectedAuthenticatedWifiDeviceContexts.Any() || result.IsFailure;
        await StateHasChangedAsync();
    }
}
