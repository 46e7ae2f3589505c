using System;
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Maui.Controls;
using Redbus.Interfaces;
using RoomControllerUploader.Code;
using RoomControllerUploader.Shared;
using Serilog;
using LinqExtensions = TelroFen.Lib.Extensions.LinqExtensions;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using SerialPortMonitor = TelroFen.Lib.Communication.SerialPort.Monitor.SerialPortMonitor;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Communication.SerialPort;
using TelroFen.Lib.Exceptions;

namespace RoomControllerUploader.Pages;

public class UploadComponent : BaseComponent
{
    [Inject] private ILogger _logger{ get; set; }
    [Inject] private SerialPortMonitor SerialPortMonitor { get; set; }
    private BSModal _modalUpload;

    private bool _canCancel;
    private bool _readyToUpload;
    private bool _canCloseModal;
    private bool _controlFlowStepCompletedEnabled;
    
    private CancellationTokenSource _cancellationToken;

    private bool _uploadDisabled = true;
    private Dictionary<DeviceContext, bool> _completedDeviceContexts = new ();
    
    
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "disabled", 
            (bool)_uploadDisabled);
        __builder.AddAttribute(2, "type", "button");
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
                __builder2.AddContent(14, Localizer.GetString("IDS_UPLOAD_NOTICE"));
                __builder2.CloseElement();
            }
        ));
        __builder.AddAttribute(15, "Content",
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (__builder2) => {
                if (_readyToUpload)
                {
                    foreach (var d in _completedDeviceContexts.Keys)
                    {
                        __builder2.OpenComponent<RoomControllerUploader.Shared.UploadDeviceComponent>(16);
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
                        __builder3.AddContent(31, 
                            Localizer.GetString("IDS_BUTTON_CLOSE")
                        );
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
        _logger.Error("Init UploadComponent");
        base.OnInitialized();
        
        SubscriptionTokens.AddMany([
            GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(EventOnUIValueChanged),
            GlobalEventBus.SubscribeAsync<ComPortSelectionChangedEvent>(EventOnComPortSelectionChangedEvent),
            GlobalEventBus.SubscribeAsync<ControlFlowStepCompleted>(EventOnControlFlowStepCompleted),
        ]);
    }

    public override void Dispose()
    {
        _logger.Error("Disposing UploadComponent");
        base.Dispose();
        _cancellationToken?.Cancel();
        _cancellationToken?.Dispose();
    }

    private void SanityCheck()
    {
        var ports = _completedDeviceContexts.Select(k => k.Key.Port).ToArray();
        
        var duplicatePorts = ports
            .GroupBy(x => x)
            .Where(g => g.Count() > 1)
            .Select(y => y.Key)
            .ToArray();
        
        _logger.Error("UploadComponent sanity check: " + string.Join(", ", ports.Select(p => p.ToString())));
        
        duplicatePorts.ForEach(dup =>
        {
            var dupDevices = _completedDeviceContexts.Keys.Where(c => c.Port == dup);

            _logger.Error($"[Sanity Check] Duplicate ports detected into uploader: Port {dup} with x{dupDevices.Count()} times");
            foreach (var e in dupDevices.SkipLast(1))
            {
               _completedDeviceContexts.Remove(e, out _);
            }
        });
    }
    
    private async Task OnUploadAction()
    {
        _controlFlowStepCompletedEnabled = true;
        SerialPortMonitor.PauseMonitor();

        try
        {
            Package package = null;
            
            _readyToUpload = true;
            _canCancel = true;
            _uploadDisabled = true;
            _completedDeviceContexts = Manager.SelectedDeviceContexts.ToDictionary(x => x, x => false);
            
            SanityCheck();

            await _modalUpload.ShowAsync();
            await StateHasChangedAsync();
            
            package = await Manager.BuildRC8Package(Configuration);
            
            _cancellationToken?.Cancel();
            _cancellationToken?.Dispose();
            
            _cancellationToken = new CancellationTokenSource();
            
            GlobalEventBus.Publish(ControlFlowCanStartUploadEvent.Create(package, _cancellationToken.Token));
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error starting upload");
            _readyToUpload = false;
            _canCancel = false;
            _uploadDisabled = false;
            
            await _modalUpload.HideAsync();
            await StateHasChangedAsync();
            
            SerialPortMonitor.ResumeMonitor();
        }
    }
    
    private async Task UpdateUploadButtonState()
    {
        _uploadDisabled = !(HasDevicesSelected && !string.IsNullOrWhiteSpace(Configuration?.Upgrade?.Update)) 
                          || Configuration.HasSomethingToUpload() is false;
        await StateHasChangedAsync();
    }

    private async Task EventOnComPortSelectionChangedEvent(ComPortSelectionChangedEvent evt)
    {
        await UpdateUploadButtonState();
    }
    
    private async Task EventOnControlFlowStepCompleted(ControlFlowStepCompleted evt)
    {
        if (!_controlFlowStepCompletedEnabled)
        {
            return;
        }
        
        _completedDeviceContexts[evt.DeviceContext] = true;
        
        if (_completedDeviceContexts.Any(x => x.Value is false))
        {
            await StateHasChangedAsync();
            return;
        }
        
        _controlFlowStepCompletedEnabled = false;
        _uploadDisabled = false;
        _canCloseModal = true;
        _canCancel = false;
        await StateHasChangedAsync();
    }
    
    private void CancelUpload()
    {
        _canCancel = false;
        _cancellationToken?.Cancel();
    }
    
    private async Task CloseUploadModal()
    {
        SerialPortMonitor.ClearPorts(_completedDeviceContexts.Select(x => x.Key.Port));
        SerialPortMonitor.ResumeMonitor();
        _canCloseModal = false;
        _readyToUpload = false;
        await _modalUpload.HideAsync();
        GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task EventOnUIValueChanged(UIValueChangedEvent evt)
    {
        await UpdateUploadButtonState();
    }
}
