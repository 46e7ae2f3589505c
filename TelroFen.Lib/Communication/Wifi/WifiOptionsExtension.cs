/*
 * Copies device replies into configuration objects. Overloads on the module's static options
 * overwrite their fields with every value they receive, even empty ones. Overloads on the uploader
 * configuration options change a field only when the reply holds a non-blank string or a positive
 * number. This way a key missing from the reply (read as "" or 0) keeps the configured value.
 */
using System;
using TelroFen.Lib.Communication.Wifi.Responses;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;

namespace TelroFen.Lib.Communication.Wifi;

public static class WifiOptionsExtension
{
    public static void ApplyResponse(this DeviceContextWifiOptions.DeviceContextWifiModuleStaticOptions options, InfoResponse response)
    {
        options.FirmwareVersion = response.DeviceSoftwareVersion;
        options.MACAddress = response.MacAddress;
    }

    public static void ApplyResponse(this DeviceContextWifiOptions.DeviceContextWifiModuleStaticOptions options, WifiResponse response)
    {
        options.NetworkSSID = response.Ssid;
        options.NetworkSignal = response.SignalStrength;
        options.NetworkStatus = response.WirelessStatus;
    }

    public static void ApplyResponse(this DeviceContextWifiOptions.DeviceContextWifiModuleStaticOptions options, NetworkResponse response)
    {
        options.NetworkIP = response.Ip;
    }

    public static void ApplyResponse(this DeviceContextWifiOptions.DeviceContextWifiModuleStaticOptions options, TimeResponse response)
    {
        options.NTPStats = response.NtpStatus;
    }

    /// <summary>
    /// An empty SSID in the reply keeps the configured SSID.
    /// </summary>
    public static void ApplyResponse(this UploaderConfiguration.WifiOptions.WifiNetworkOptions options, WifiResponse response)
    {
        ExtractNonEmptyString(response.Ssid, v => options.SSID = v);
    }

    public static void ApplyResponse(this UploaderConfiguration.WifiOptions.WifiIPConfigurationOptions options, NetworkResponse response)
    {
        // The match ignores case, so "Manual" becomes Static. An empty or unknown mode leaves Type
        // unchanged. A null value would throw, but ExtractNetwork fills this field with "" when
        // the key is missing.
        switch (response.NetworkConfiguration.ToLower())
        {
            case "dhcp":
            {
                options.Type = WifiIPConfigurationType.DHCP;
                break;
            }
            case "static":
            case "manual":
            {
                options.Type = WifiIPConfigurationType.Static;
                break;
            }
        }

        ExtractNonEmptyString(response.Ip, v => options.IPAddress = v);
        ExtractNonEmptyString(response.SubnetMask, v => options.Netmask = v);
        ExtractNonEmptyString(response.Gateway, v => options.Gateway = v);

        ExtractNonEmptyString(response.Dns1, v => options.DNSServer1 = v);
        ExtractNonEmptyString(response.Dns2, v => options.DNSServer2 = v);
        ExtractNonEmptyString(response.Dns3, v => options.DNSServer3 = v);
    }

    /// <summary>
    /// Enabled, FDREnabled and InstanceNumber are always overwritten; an instance of 0 is taken as
    /// it is. The port and BBMD values are replaced only when they are above zero.
    /// </summary>
    public static void ApplyResponse(this UploaderConfiguration.WifiOptions.WifiBACNetIPOptions options, BACnetResponse response)
    {
        options.Enabled = response.Enabled;
        options.FDREnabled = response.FdrEnabled;

        ExtractPositiveNonZeroInt(response.Port, v => options.Port = v);
        options.InstanceNumber = response.Instance;

        ExtractNonEmptyString(response.BBMDIp, v => options.BBMDIpAddress = v);
        ExtractPositiveNonZeroInt(response.BBMDPort, v => options.BBMDPort = v);
        ExtractPositiveNonZeroInt(response.BBMDTimeToLive, v => options.BBMDTtl = v);
    }

    public static void ApplyResponse(this UploaderConfiguration.WifiOptions.WifiDateTimeOptions options, TimeResponse response)
    {
        // The NTP flag is always overwritten, but the server is kept unless the reply holds a
        // non-blank URL.
        options.NTPEnabled = response.NtpEnabled;

        ExtractNonEmptyString(response.NtpUrl, v => options.Server = v);
    }


    /// <summary>
    /// Null, empty and whitespace-only strings are all ignored.
    /// </summary>
    private static void ExtractNonEmptyString(string value, Action<string> setter)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            setter(value);
        }
    }

    /// <summary>
    /// Zero and negative values are ignored, so a port reported as 0 never replaces a configured
    /// port.
    /// </summary>
    private static void ExtractPositiveNonZeroInt(int value, Action<int> setter)
    {
        if (value > 0)
        {
            setter(value);
        }
    }
}
