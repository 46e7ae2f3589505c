/*
 * Shows a download-logs button for the bound device and runs the download inside a modal dialog. A
 * click asks for a target folder and stores it in configuration. It then pauses the serial port
 * monitor, opens the modal with a DownloadLogComponent, and publishes a start request carrying the
 * built package and a cancellation token. A one-shot ControlFlowStepCompleted subscription,
 * filtered by device context, then disables Cancel and enables Close. Closing clears the device's
 * port in the monitor, resumes monitoring and hides the modal. Button visibility follows the
 * thermostat's DownloadLogEnabled flag, refreshed whenever the device context is set or a UI value
 * changes.
 */
using BlazorStrap;
using BlazorStrap.Shared.Components.Modal;
using BlazorStrap.V5;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using RoomControllerUploader.Code;
using RoomControllerUploader.Shared;
using RoomControllerUploader.WinUI;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using Redbus;

namespace RoomControllerUploader.Pages
{
    public class DownloadLogsComponent : BaseComponent
    {
        private BSModal? _downloadLogsModal;
        /// <summary>
        /// True from the start of a download until a completion or a Cancel click, and drives
        /// whether the Cancel button is enabled.
        /// </summary>
        private bool _downloadLogsCanCancel;
        /// <summary>
        /// Gates rendering of DownloadLogComponent inside the modal, so the child exists only
        /// between choosing a folder and closing the modal.
        /// </summary>
        private bool _downloadLogsReady;
        private bool _downloadLogsCanCloseModal;
        /// <summary>
        /// Cached from the thermostat's DownloadLogEnabled flag, and false whenever no device
        /// context is set.
        /// </summary>
        private bool _downloadLogsEnabled;
        /// <summary>
        /// Kept apart from SubscriptionTokens so the completion handler can remove just this
        /// subscription after the first matching event.
        /// </summary>
        private SubscriptionToken? _controlFlowStepCompletedToken;
        private CancellationTokenSource? _cancellationToken;
        private DeviceContext? _deviceContext;

        [Inject]
        private SerialPortMonitor SerialPortMonitor { get; set; } = null!;

        [Parameter]
        public DeviceContext? DeviceContext
        {
            get
            {
                return _deviceContext;
            }
            set
            {
                // Recomputing the flag in the setter keeps the button in step with each device
                // context the parent passes in.
                _deviceContext = value;
                UpdateEnabled();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // When downloads are not enabled the button is left out of the tree, while the modal
            // below is always rendered so its captured reference stays available.
            if (_downloadLogsEnabled)
            {
                builder.OpenElement(0, "button");
                builder.AddAttribute(1, "disabled", !_downloadLogsEnabled);
                builder.AddAttribute(2, "type", "button");
                builder.AddAttribute(3, "class", "btn btn-primary");
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDownloadLogsAction));
                builder.AddContent(5, Localizer.GetString("IDS_BTN_DOWNLOAD_LOGS").Value);
                builder.CloseElement();
            }

            builder.OpenComponent<BSModal>(6);
            builder.AddComponentParameter(7, "IsCentered", true);
            builder.AddComponentParameter(8, "HasCloseButton", false);
            builder.AddComponentParameter(9, "AllowScroll", false);
            // With a static backdrop and no close button, the dialog is dismissed through the
            // footer buttons rather than by clicking outside it.
            builder.AddComponentParameter(10, "IsStaticBackdrop", true);

            builder.AddAttribute(11, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(12, "span");
                header.AddContent(13, Localizer.GetString("IDS_DOWNLOAD_LOGS_NOTICE").Value);
                header.CloseElement();
            }));

            builder.AddAttribute(14, "Content", (RenderFragment<BSModalBase>)(modal => content =>
            {
                if (_downloadLogsReady)
                {
                    content.OpenComponent<DownloadLogComponent>(15);
                    content.AddComponentParameter(16, "DeviceContext", DeviceContext);
                    content.CloseComponent();
                }
            }));

            builder.AddAttribute(17, "Footer", (RenderFragment<BSModalBase>)(modal => footer =>
            {
                footer.OpenComponent<BSButton>(18);
                footer.AddComponentParameter(19, "IsDisabled", !_downloadLogsCanCancel);
                footer.AddComponentParameter(20, "Color", BSColor.Warning);
                footer.AddComponentParameter(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelDownloadLogs));
                footer.AddAttribute(22, "ChildContent", (RenderFragment)(child =>
                {
                    child.AddContent(23, Localizer.GetString("IDS_BUTTON_CANCEL").Value);
                }));
                footer.CloseComponent();

                footer.AddMarkupContent(24, "\r\n\r\n        ");

                footer.OpenComponent<BSButton>(25);
                footer.AddComponentParameter(26, "IsDisabled", !_downloadLogsCanCloseModal);
                footer.AddComponentParameter(27, "Color", BSColor.Secondary);
                footer.AddComponentParameter(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDownloadLogsModal));
                footer.AddAttribute(29, "ChildContent", (RenderFragment)(child =>
                {
                    child.AddContent(30, Localizer.GetString("IDS_BUTTON_CLOSE").Value);
                }));
                footer.CloseComponent();
            }));

            builder.AddComponentReferenceCapture(31, value => _downloadLogsModal = (BSModal)value);
            builder.CloseComponent();
        }

        protected override void OnInitialized()
        {
            SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<UIValueChangedEvent>(EventOnUIValueChanged));

            base.OnInitialized();

            UpdateEnabled();
        }

        private async Task OnDownloadLogsAction()
        {
            // The subscription is made before the folder dialog and dropped again if that dialog
            // fails, so it never outlives an abandoned attempt.
            _controlFlowStepCompletedToken = GlobalEventBus.SubscribeAsync<ControlFlowStepCompleted>(EventOnControlFlowStepCompleted);

            var folderResult = await FileDialogs.OpenFolder(Localizer.GetString("IDS_LUA_OPEN_FILE_TITLE"), Configuration.DownloadLog.LastDirectory);
            if (folderResult.IsFailure)
            {
                GlobalEventBus.Unsubscribe(_controlFlowStepCompletedToken);
                return;
            }

            Configuration.DownloadLog.LastDirectory = folderResult.Value;

            // Monitoring stays paused for the whole download and is resumed only in
            // CloseDownloadLogsModal.
            SerialPortMonitor.PauseMonitor();

            _downloadLogsReady = true;
            // A fresh token source is created for each download, and the same token goes out with
            // the start request so CancelDownloadLogs can stop it.
            _cancellationToken = new CancellationTokenSource();
            _downloadLogsCanCancel = true;

            UpdateEnabled();

            // The modal is shown and re-rendered before the package is built, so its content is
            // rendered before the start request is published.
            await _downloadLogsModal!.ShowAsync();

            await StateHasChangedAsync();

            var package = await Manager.BuildDownloadLogsPackage(Configuration);

            GlobalEventBus.Publish(ControlFlowCanStartDownloadLog.Create(package, _cancellationToken.Token));
        }

        private async Task EventOnControlFlowStepCompleted(ControlFlowStepCompleted evt)
        {
            // Completions for other devices are ignored and leave the subscription in place.
            if (evt.DeviceContext != DeviceContext)
            {
                return;
            }
                
            // Unsubscribing on the first matching completion makes this handler run once per
            // download.
            GlobalEventBus.Unsubscribe(_controlFlowStepCompletedToken!);

            _downloadLogsCanCloseModal = true;
            _downloadLogsCanCancel = false;

            UpdateEnabled();

            await StateHasChangedAsync();
        }

        private void CancelDownloadLogs()
        {
            // Cancel is disabled straight away, but Close becomes available only when the
            // completion event arrives.
            _downloadLogsCanCancel = false;

            _cancellationToken!.Cancel();
        }

        private async Task CloseDownloadLogsModal()
        {
            // The device's port is cleared before the monitor paused in OnDownloadLogsAction
            // resumes.
            SerialPortMonitor.ClearPort(_deviceContext.Port);
            SerialPortMonitor.ResumeMonitor();

            _downloadLogsCanCloseModal = false;
            // Resetting the ready flag removes DownloadLogComponent from the modal on the next
            // render.
            _downloadLogsReady = false;

            await _downloadLogsModal!.HideAsync();
        }

        private void UpdateEnabled()
        {
            _downloadLogsEnabled = DeviceContext?.Thermostat.DownloadLogEnabled ?? false;
        }

        private async Task EventOnUIValueChanged(UIValueChangedEvent evt)
        {
            UpdateEnabled();

            await StateHasChangedAsync();
        }
    }
}
