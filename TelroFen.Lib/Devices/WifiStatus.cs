/*
 * Wi-Fi presence and authentication states; each member carries a resource key and a CSS class
 * whose name follows the member name.
 */
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.Devices;

public enum WifiStatus
{
    [ResourceKey("IDS_WIFI_STATUS_NOTPRESENT")]
    [CssClass("wifi-notpresent")]
    NotPresent,

    [ResourceKey("IDS_WIFI_STATUS_PRESENT_NOTAUTHENTICATED")]
    [CssClass("wifi-present-notauthenticated")]
    PresentNotAuthenticated,

    [ResourceKey("IDS_WIFI_STATUS_PRESENT_AUTHENTICATED")]
    [CssClass("wifi-present-authenticated")]
    PresentAuthenticated
}
