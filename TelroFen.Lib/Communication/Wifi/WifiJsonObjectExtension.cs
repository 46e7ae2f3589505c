/*
 * Converts between configuration objects and the short-key JSON objects exchanged with the device.
 * The payload builders write keys into the node they are given and return that same node, so they
 * can be chained onto one object. The Extract methods go the other way and turn a device reply
 * into a response object. Any read error is wrapped in a TelroFenException inside a failed Result
 * instead of being thrown. Absent keys fall back to defaults through the Get*Value helpers, so a
 * reply with missing fields still succeeds.
 */
using System;
using System.Text.Json.Nodes;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Communication.Wifi.Responses;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.Communication.Wifi;

public static class WifiJsonObjectExtension
{
    /// <summary>
    /// Writes credentials under "u" and "p". The payload builders below use other keys such as "un"
    /// and "up", so both sets can sit side by side in one object.
    /// </summary>
    public static JsonNode AddAuthentication(this JsonNode node, DeviceContextWifiOptions.DeviceContextWifiUserAuthenticationOptions options)
    {
        node["u"] = options.Username;
        node["p"] = options.PasswordHash;
        return node;
    }

    public static JsonNode GetSaltPayload(this JsonNode node, string username)
    {
        node["un"] = username;

        return node;
    }

    public static JsonNode UpdatePasswordPayload(this JsonNode node, DeviceContextWifiOptions.DeviceContextWifiUserAuthenticationOptions options)
    {
        node["un"] = options.Username;
        node["up"] = options.PasswordHash;

        return node;
    }

    /// <summary>
    /// Writes "ur" as "admin" unless the caller gives another role. Salt, username and password
    /// hash are copied as they are, including null values.
    /// </summary>
    public static JsonNode CreateUserPayload(this JsonNode node, DeviceContextWifiOptions.DeviceContextWifiUserAuthenticationOptions options, string userRole = "admin")
    {
        node["s"] = options.Salt;
        node["un"] = options.Username;
        node["ur"] = userRole;
        node["up"] = options.PasswordHash;

        return node;
    }

    public static JsonNode InfoPayload(this JsonNode node, string deviceName)
    {
        node["n"] = deviceName;

        return node;
    }

    /// <summary>
    /// "psk" is written only when Password is non-empty, and "hd" only when the network is hidden,
    /// so an open, visible network sends just "id".
    /// </summary>
    public static JsonNode WifiPayload(this JsonNode node, UploaderConfiguration.WifiOptions.WifiNetworkOptions options)
    {
        node["id"] = options.SSID;
        if (!string.IsNullOrEmpty(options.Password))
        {
            node["psk"] = options.PasswordPsk;
        }

        if (options.HiddenNetwork)
        {
            node["hd"] = true;
        }

        return node;
    }

    /// <summary>
    /// "ntp" is always sent. "ntpu" is added only when NTP is on and the server is not blank, so a
    /// disabled NTP never carries a server.
    /// </summary>
    public static JsonNode TimePayload(this JsonNode node, UploaderConfiguration.WifiOptions.WifiDateTimeOptions options)
    {
        node["ntp"] = options.NTPEnabled;
        if (options.NTPEnabled && !string.IsNullOrWhiteSpace(options.Server))
        {
            node["ntpu"] = options.Server;
        }

        return node;
    }

    /// <summary>
    /// A Type other than DHCP or Static writes no "nm" at all. Static mode also sends the address,
    /// mask and gateway.
    /// </summary>
    public static JsonNode NetworkPayload(this JsonNode node, UploaderConfiguration.WifiOptions.WifiIPConfigurationOptions options)
    {
        switch (options.Type)
        {
            case Configuration.WifiIPConfigurationType.DHCP:
            {
                node["nm"] = "dhcp";
                break;
            }
            case Configuration.WifiIPConfigurationType.Static:
            {
                node["nm"] = "manual";
                node["ip"] = options.IPAddress;
                node["msk"] = options.Netmask;
                node["gw"] = options.Gateway;
                break;
            }
        }

        // Blank servers are skipped and the numbering is kept. With DNSServer2 blank, only "ns1"
        // and "ns3" are written.
        void AppendDns(int dnsNumber, string dnsServer)
        {
            if (!string.IsNullOrWhiteSpace(dnsServer))
            {
                node[$"ns{dnsNumber}"] = dnsServer;
            }
        }

        AppendDns(1, options.DNSServer1);
        AppendDns(2, options.DNSServer2);
        AppendDns(3, options.DNSServer3);

        return node;
    }

    /// <summary>
    /// When BACnet is disabled only "ben": false is sent. The BBMD keys appear only when both
    /// BACnet and FDR are enabled.
    /// </summary>
    public static JsonNode BACnetPayload(this JsonNode node, UploaderConfiguration.WifiOptions.WifiBACNetIPOptions options)
    {
        node["ben"] = options.Enabled;
        if (options.Enabled)
        {
            node["bpt"] = options.Port;
            node["bin"] = options.InstanceNumber;
            node["fdr"] = options.FDREnabled;

            if (options.FDREnabled)
            {
                node["bmp"] = options.BBMDPort;
                node["bmt"] = options.BBMDTtl;
                node["bmi"] = options.BBMDIpAddress;
            }
        }

        return node;
    }

    /// <summary>
    /// A missing key returns the default. A present key holding a number or an object makes
    /// GetValue&lt;string&gt; throw, and the Extract methods turn that into a failure.
    /// </summary>
    public static string GetStringValue(this JsonNode node, string propertyName, string defaultValue = "")
    {
        return node[propertyName]?.GetValue<string>() ?? defaultValue;
    }

    /// <summary>
    /// A missing key returns the default. A present key must hold a JSON number that fits an int; a
    /// quoted "47808" would throw instead.
    /// </summary>
    public static int GetIntValue(this JsonNode node, string propertyName, int defaultValue = 0)
    {
        return node[propertyName]?.GetValue<int>() ?? defaultValue;
    }

    /// <summary>
    /// The device sends flags as integers. A value of 1 (or any non-zero number) gives true and 0
    /// gives false. A JSON true/false literal cannot be read as an int and throws.
    /// </summary>
    public static bool GetBoolValue(this JsonNode node, string propertyName, bool defaultValue = false)
    {
        var propValue = node[propertyName];
        return propValue != null ? Convert.ToBoolean(propValue.GetValue<int>()) : defaultValue;
    }

    /// <summary>
    /// If "s" is missing, the indexer returns null and the call throws. That exception is caught
    /// and returned as a failure, not a default value.
    /// </summary>
    public static Result<string, TelroFenException> ExtractSalt(this JsonNode node)
    {
        try
        {
            return node["s"].GetValue<string>();
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Salt information from JSON");
        }
    }

    public static Result<TimeResponse, TelroFenException> ExtractTime(this JsonNode node)
    {
        try
        {
            // The "t" key is read directly as a ulong, because an epoch value is not an int.
            var response = new TimeResponse
            {
                UnixTime = node["t"]?.GetValue<ulong>() ?? 0,
                TimeSourceUsed = GetStringValue(node, "ts"),
                TimeZoneConfigured = GetStringValue(node, "tz"),
                NtpEnabled = GetBoolValue(node, "ntp"),
                NtpUrl = GetStringValue(node, "ntpu"),
                NtpStatus = GetStringValue(node, "ntps")
            };

            return response;
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Time information from JSON");
        }
    }

    public static Result<InfoResponse, TelroFenException> ExtractInfo(this JsonNode node)
    {
        try
        {
            var response = new InfoResponse()
            {
                DeviceName = GetStringValue(node, "n"),
                DeviceSoftwareVersion = GetStringValue(node, "v"),
                MacAddress = GetStringValue(node, "mac")
            };

            return response;
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Info information from JSON");
        }
    }

    public static Result<WifiResponse, TelroFenException> ExtractWifi(this JsonNode node)
    {
        try
        {
            var response = new WifiResponse()
            {
                Ssid = GetStringValue(node, "id"),
                SecurityMode = GetStringValue(node, "sec"),
                WirelessStatus = GetStringValue(node, "wst"),
                SignalStrength = GetStringValue(node, "sig")
            };

            return response;
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Wifi information from JSON");
        }
    }

    public static Result<NetworkResponse, TelroFenException> ExtractNetwork(this JsonNode node)
    {
        try
        {
            var response = new NetworkResponse()
            {
                Ip = GetStringValue(node, "ip"),
                SubnetMask = GetStringValue(node, "msk"),
                Gateway = GetStringValue(node, "gw"),
                NetworkConfiguration = GetStringValue(node, "nm"),
                Dns1 = GetStringValue(node, "ns1"),
                Dns2 = GetStringValue(node, "ns2"),
                Dns3 = GetStringValue(node, "ns3")
            };

            return response;
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Network information from JSON");
        }
    }

    public static Result<BACnetResponse, TelroFenException> ExtractBACnet(this JsonNode node)
    {
        try
        {
            // Port, instance and BBMD values come back as 0 when their keys are missing.
            // WifiOptionsExtension then keeps the configured values wherever it skips zeros.
            var response = new BACnetResponse()
            {
                Enabled = GetBoolValue(node, "ben"),
                Port = GetIntValue(node, "bpt"),
                Instance = GetIntValue(node, "bin"),
                UnitUsed = GetIntValue(node, "bun"),
                LanguageUsed = GetIntValue(node, "bln"),
                FdrEnabled = GetBoolValue(node, "fdr"),
                BBMDIp = GetStringValue(node, "bmi"),
                BBMDPort = GetIntValue(node, "bmp"),
                BBMDTimeToLive = GetIntValue(node, "bmt")
            };

            return response;
        }
        catch (Exception ex)
        {
            return new TelroFenException(ex, "Cannot extract Network information from JSON");
        }
    }
}
