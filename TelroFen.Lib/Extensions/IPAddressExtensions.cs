/*
 * Steps an IP address by one, parses text into an address, and checks for an all-zero address.
 */
using System.Net;
using System.Linq;

namespace TelroFen.Lib.Extensions;

public static class IPAddressExtensions
{
    public static IPAddress Increment(this IPAddress ipAddress)
    {
        byte[] ipBytes = ipAddress.GetAddressBytes();
        ipBytes[3]++; // Incrementar el último octeto
        if (ipBytes[3] == 0)
        {
            ipBytes[2]++; // Incrementar el tercer octeto
            if (ipBytes[2] == 0)
            {
                ipBytes[1]++; // Incrementar el segundo octeto
                if (ipBytes[1] == 0)
                {
                    ipBytes[0]++; // Incrementar el primer octeto
                }
            }
        }
        return new IPAddress(ipBytes);
    }

    public static IPAddress ToIPAddress(this string ip)
    {
        IPAddress handIp;
        var success = IPAddress.TryParse(ip, out handIp);
        // TryParse sets handIp to null on failure, so bad text gives null rather than an
        // exception.
        return handIp;
    }

    public static bool IsZero(this IPAddress ip)
    => ip.GetAddressBytes().Sum( x=> (int)x) == 0;
}
