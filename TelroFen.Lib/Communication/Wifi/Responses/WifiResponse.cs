/*
 * Wireless link state read back by ExtractWifi; every value, signal strength included, is kept as
 * a string.
 */
namespace TelroFen.Lib.Communication.Wifi.Responses;

public class WifiResponse
{
    public string Ssid { get; set; }
    public string SecurityMode { get; set; }
    public string WirelessStatus { get; set; }
    public string SignalStrength { get; set; }
}
