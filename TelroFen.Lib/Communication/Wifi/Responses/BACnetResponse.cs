/*
 * BACnet/IP settings read back from the device by ExtractBACnet; keys the device leaves out stay
 * 0, false or an empty string.
 */
namespace TelroFen.Lib.Communication.Wifi.Responses;

public class BACnetResponse
{
    public bool Enabled { get; set; }
    public int Port { get; set; }
    public int Instance { get; set; }

    public int UnitUsed { get; set; }
    public int LanguageUsed { get; set; }

    public bool FdrEnabled { get; set; }
    public string BBMDIp { get; set; }
    public int BBMDPort { get; set; }
    public int BBMDTimeToLive { get; set; }
}
