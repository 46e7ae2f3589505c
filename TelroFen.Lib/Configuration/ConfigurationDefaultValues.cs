/*
 * Fallback values: the NTP server, BACnet/IP port, BBMD time-to-live and the desktop as the
 * starting directory.
 */
namespace TelroFen.Lib.Configuration;

public static class ConfigurationDefaultValues
{
    public const string WIFIDATETIME_SERVER = "time.nist.gov";
    public const int WIFIBACNETIP_PORT = 47808;
    public const int WIFIBACNETIP_BBMDTTL = 60;
    public static readonly string LAST_DIRECTORY = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
}
