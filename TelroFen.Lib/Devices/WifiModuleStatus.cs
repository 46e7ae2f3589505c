/*
 * Wi-Fi module states: not installed, installed, requesting, or USB disabled, each tagged with a
 * resource key attribute.
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.Devices;

public enum WifiModuleStatus
{
    [ResourceKey("IDS_WIFI_MODULE_STATUS_NOTINSTALLED")]
    NotInstalled,

    [ResourceKey("IDS_WIFI_MODULE_STATUS_INSTALLED")]
    Installed,

    [ResourceKey("IDS_WIFI_MODULE_STATUS_REQUESTING")]
    Requesting,

    [ResourceKey("IDS_WIFI_MODULE_STATUS_USBDISABLED")]
    UsbDisabled
}
