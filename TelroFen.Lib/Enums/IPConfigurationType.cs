/*
 * The same DHCP and Static choices as the Wi-Fi type, with values 0 and 1.
 */
using TelroFen.Lib.Configuration;

namespace TelroFen.Lib.Enums;

public enum IPConfigurationType
{
    DHCP,
    Static
}
