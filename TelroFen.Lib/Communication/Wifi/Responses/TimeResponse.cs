/*
 * Time and NTP state read back by ExtractTime; UnixTime is 0 when the device sends no "t" key.
 */
namespace TelroFen.Lib.Communication.Wifi.Responses;

public class TimeResponse
{
    public ulong UnixTime { get; set; }
    public string TimeSourceUsed { get; set; }
    public string TimeZoneConfigured { get; set; }
    public bool NtpEnabled { get; set; }
    public string NtpUrl { get; set; }
    public string NtpStatus { get; set; }
}
