/*
 * Renders a card with one device's serial port and Wi-Fi upload status, and performs the upload
 * when a WifiCanStartUploadEvent arrives. Every instance handles that event for its own
 * DeviceContext. It creates a control flow, shows progress, sends the device's Wi-Fi settings with
 * the configured Wi-Fi, and records success or error. Status text and icon come from attributes on
 * the nested UploadStatus enum. A WifiUploadDeviceCompletedEvent for the device is published once
 * the attempt ends.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using RoomControllerUploader.Code;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;

namespace RoomControllerUploader.Shared;

public class WifiUploadDeviceComponent: BaseComponent
{
    /// <summary>
    /// Added to every rendered element so the component's scoped styles match them.
    /// </summary>
    private const string ScopeAttribute = "b-hppkxfpoiq";

    /// <summary>
    /// Starts as Waiting, the enum's first member, until an upload event arrives.
    /// </summary>
    private UploadStatus _status;

    [Parameter]
    public DeviceContext DeviceContext { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "card-header d-flex");
        builder.AddAttribute(5, ScopeAttribute);

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "port");
        builder.AddAttribute(8, ScopeAttribute);
        builder.AddContent(9, DeviceContext.SerialPortComm.Port.ToSimplePort());
        builder.CloseElement();

        builder.AddMarkupContent(10, "\r\n        ");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "status-text");
        builder.AddAttribute(13, ScopeAttribute);
        // Text and icon class are both looked up from the attributes on the current status member.
        builder.AddContent(14, Localizer.GetString(_status.ResourceKey()).Value);
        builder.CloseElement();

        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "status-icon");
        builder.AddAttribute(18, ScopeAttribute);
        builder.OpenElement(19, "i");
        builder.AddAttribute(20, "class", _status.CssClass());
        builder.AddAttribute(21, ScopeAttribute);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        SubscriptionTokens.Add(GlobalEventBus.SubscribeAsync<WifiCanStartUploadEvent>(EventOnWifiCanStartUpload));

        base.OnInitialized();
    }

    private async Task EventOnWifiCanStartUpload(WifiCanStartUploadEvent evt)
    {
        // The flow is disposed when the handler returns, after the completion event has been
        // published.
        using var flow = Manager.CreateControlFlow(DeviceContext);

        // Progress is rendered before the send, so the spinning icon shows while the flow runs.
        _status = UploadStatus.Progress;
        await StateHasChangedAsync();

        var result = await flow.SendWifiConfig(DeviceContext.Wifi, Configuration.Wifi);
        if (result.IsFailure)
        {
            _status = UploadStatus.CompletedWithError;
        }
        else
        {
            _status = UploadStatus.Completed;
        }

        await StateHasChangedAsync();

        // Published on success and on error alike, so listeners hear about every finished attempt.
        GlobalEventBus.Publish(WifiUploadDeviceCompletedEvent.Create(DeviceContext));
    }

    public enum UploadStatus
    {
        [CssClass("fa fa-hourglass black")]
        [ResourceKey("IDS_WIFI_UPLOAD_STATUS_WAITING")]
        Waiting,
        [CssClass("fa fa-refresh icon-spin blue")]
        [ResourceKey("IDS_WIFI_UPLOAD_STATUS_PROGRESS")]
        Progress,
        [CssClass("fa fa-check-circle green")]
        [ResourceKey("IDS_WIFI_UPLOAD_STATUS_COMPLETED")]
        Completed,
        [CssClass("fa fa-exclamation-circle error")]
        [ResourceKey("IDS_WIFI_UPLOAD_STATUS_COMPLETED_WITHERROR")]
        CompletedWithError
    }
}
