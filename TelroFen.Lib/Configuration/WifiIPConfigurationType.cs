/*
 * Wi-Fi address configuration choice: DHCP, value 0, or Static, value 1.
 */
namespace TelroFen.Lib.Configuration;

public enum WifiIPConfigurationType
{
    DHCP,
    Static
}
