/*
 * IP settings read back by ExtractNetwork; NetworkConfiguration holds the device's mode text, such
 * as "dhcp" or "manual".
 */
namespace TelroFen.Lib.Communication.Wifi.Responses;

public class NetworkResponse
{
    public string Ip { get; set; }
    public string SubnetMask { get; set; }
    public string Gateway { get; set; }
    public string NetworkConfiguration { get; set; }

    public string Dns1 { get; set; }
    public string Dns2 { get; set; }
    public string Dns3 { get; set; }
}
