/*
 * Device name, firmware version and MAC address read back by ExtractInfo.
 */
namespace TelroFen.Lib.Communication.Wifi.Responses;

public class InfoResponse
{
    public string DeviceName { get; set; }
    public string DeviceSoftwareVersion { get; set; }
    public string MacAddress { get; set; }
}
