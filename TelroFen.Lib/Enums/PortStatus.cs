/*
 * Port states, each tagged with a resource key; Incompatible uses the FM8 not-compatible key and
 * UsbDisabled the USB-locked key.
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.Enums;

public enum PortStatus
{
    [ResourceKey("IDS_LINESTATUS_READY")]
    Ready,
    [ResourceKey("IDS_LINESTATUS_NOT_CONNECTED")]
    NotConnected,
    [ResourceKey("IDS_LINESTATUS_FM8_NOT_COMPATIBLE")]
    Incompatible,
    [ResourceKey("IDS_LINESTATUS_USB_LOCKED")]
    UsbDisabled
}
