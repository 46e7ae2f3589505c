/*
 * Drives a device upload from one page component: a button starts the run, and a static modal
 * lists one UploadDeviceComponent per device and offers Cancel and Close. OnUploadAction pauses
 * the serial port monitor, records the selected devices in _completedDeviceContexts, builds a
 * package and publishes it with a fresh cancellation token on the global event bus.
 * ControlFlowStepCompleted events then mark devices done until none is pending, which enables
 * Close. CloseUploadModal clears those ports, resumes the monitor and publishes a
 * UIValueChangedEvent so the button state is recomputed. The private flags are the state shared
 * between the render tree and the event handlers.
 */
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
    /// <summary>
    /// Gates EventOnControlFlowStepCompleted. It is set when an upload starts and cleared once
    /// every device has completed, so step events outside a run are ignored.
    /// </summary>
    private bool _controlFlowStepCompletedEnabled;
    
    private CancellationTokenSource _cancellationToken;

    private bool _uploadDisabled = true;
    /// <summary>
    /// Holds one entry per device in the current run, and the value turns true when that device's
    /// control flow step completes. The whole dictionary is replaced on each upload start.
    /// </summary>
    private Dictionary<DeviceContext, bool> _completedDeviceContexts = new ();
    
    
    /// <summary>
    /// Renders the upload button and the modal. The numbers passed to each builder call are fixed
    /// sequence numbers that Blazor uses to diff renders, so they must stay unique and in order.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "disabled", 
            _uploadDisabled);
        builder.AddAttribute(2, "type", "button");
        builder.AddAttribute(3, "class", "btn btn-primary");
        builder.AddAttribute(4, "onclick", 
            Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
                OnUploadAction));
        builder.AddContent(5, Localizer.GetString("IDS_BTN_UPLOAD"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\r\n\r\n");
        // The modal has a static backdrop and no close button, so only the footer's Close button,
        // through CloseUploadModal, dismisses it.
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
                header.AddContent(14, Localizer.GetString("IDS_UPLOAD_NOTICE"));
                header.CloseElement();
            }
        ));
        builder.AddAttribute(15, "Content",
            (Microsoft.AspNetCore.Components.RenderFragment<BlazorStrap.Shared.Components.Modal.BSModalBase>)((context) => (content) => {
                // Device rows render only between an upload start and CloseUploadModal, and they
                // follow the keys left after SanityCheck.
                if (_readyToUpload)
                {
                    foreach (var d in _completedDeviceContexts.Keys)
                    {
                        content.OpenComponent<RoomControllerUploader.Shared.UploadDeviceComponent>(16);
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
                        child.AddContent(31, 
                            Localizer.GetString("IDS_BUTTON_CLOSE")
                        );
                    }
                ));
                footer.CloseComponent();
            }
        ));
        // Captures the modal instance after render; OnUploadAction and CloseUploadModal call
        // ShowAsync and HideAsync on this reference.
        builder.AddComponentReferenceCapture(32, (value) => {
            _modalUpload = (BlazorStrap.V5.BSModal)value;
        }
        );
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _logger.Error("Init UploadComponent");
        base.OnInitialized();
        
        // Both value-change events recompute the button state, while step completions advance the
        // current upload run.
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
        // Cancels any upload still running when the component goes away; the null-conditional
        // calls cover the case where no upload was ever started.
        _cancellationToken?.Cancel();
        _cancellationToken?.Dispose();
    }

    /// <summary>
    /// Removes entries that share a serial port, keeping for each duplicated port only the last
    /// matching device in key order. For example, three devices on one port are logged as x3, and
    /// two are removed, so one row and one expected completion remain for that port.
    /// </summary>
    private void SanityCheck()
    {
        var ports = _completedDeviceContexts.Select(k => k.Key.Port).ToArray();
        
        var duplicatePorts = ports
            .GroupBy(x => x)
            .Where(g => g.Count() > 1)
            .Select(y => y.Key)
            .ToArray();
        
        // Logs every port, duplicates included, before any entries are removed.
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
        // Set first so that step completion events for this run are counted. The serial monitor
        // stays paused for the whole run and is resumed only in CloseUploadModal or in the catch
        // block.
        _controlFlowStepCompletedEnabled = true;
        SerialPortMonitor.PauseMonitor();

        try
        {
            Package package = null;
            
            _readyToUpload = true;
            _canCancel = true;
            _uploadDisabled = true;
            // Every selected device starts as not completed, and replacing the dictionary discards
            // results from any earlier run.
            _completedDeviceContexts = Manager.SelectedDeviceContexts.ToDictionary(x => x, x => false);
            
            SanityCheck();

            // The modal is shown before the package is built, so a build failure reaches the catch
            // block with the modal already open; this is why the catch block hides it.
            await _modalUpload.ShowAsync();
            await StateHasChangedAsync();
            
            package = await Manager.BuildRC8Package(Configuration);
            
            // Any token source from a previous run is cancelled and disposed before a new one is
            // created, so CancelUpload reaches only the newest upload.
            _cancellationToken?.Cancel();
            _cancellationToken?.Dispose();
            
            _cancellationToken = new CancellationTokenSource();
            
            GlobalEventBus.Publish(ControlFlowCanStartUploadEvent.Create(package, _cancellationToken.Token));
        }
        catch (Exception e)
        {
            // On failure the button is re-enabled and the modal hidden so the user can retry. The
            // monitor is resumed here because CloseUploadModal will not run.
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
        // The button stays disabled unless devices are selected and Configuration.Upgrade.Update
        // is non-blank, and also whenever HasSomethingToUpload returns false. The ||
        // short-circuits: when Configuration is null, IsNullOrWhiteSpace(null) is true, so the
        // left side is already true and HasSomethingToUpload is never called.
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
        
        // The indexer setter adds the key if it is absent, so an event for a device outside the
        // run is also stored as completed.
        _completedDeviceContexts[evt.DeviceContext] = true;
        
        // While any device is still pending, the handler only re-renders so the rows update.
        if (_completedDeviceContexts.Any(x => x.Value is false))
        {
            await StateHasChangedAsync();
            return;
        }
        
        // The last device is done: stop listening for this run, re-enable Upload and Close, and
        // disable Cancel.
        _controlFlowStepCompletedEnabled = false;
        _uploadDisabled = false;
        _canCloseModal = true;
        _canCancel = false;
        await StateHasChangedAsync();
    }
    
    private void CancelUpload()
    {
        // Disables the Cancel button at once and signals the token that was published with the
        // package. The null-conditional covers a click before any upload has started.
        _canCancel = false;
        _cancellationToken?.Cancel();
    }
    
    private async Task CloseUploadModal()
    {
        // Uses the run's device ports, as left after duplicate removal, rather than the current
        // selection.
        SerialPortMonitor.ClearPorts(_completedDeviceContexts.Select(x => x.Key.Port));
        SerialPortMonitor.ResumeMonitor();
        _canCloseModal = false;
        _readyToUpload = false;
        await _modalUpload.HideAsync();
        // This component also handles UIValueChangedEvent, so publishing it recomputes the upload
        // button's disabled state from the current settings.
        GlobalEventBus.Publish(UIValueChangedEvent.Empty);
    }

    private async Task EventOnUIValueChanged(UIValueChangedEvent evt)
    {
        await UpdateUploadButtonState();
    }
}
