// Stand-in for the room controller's Wi-Fi module: its CoAP resources (ping, salt, user, info, wifi,
// network, bacnet, time), reached through the thermostat's serial relay (VLB 0x14 → 0x15 + 0x16).
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CoAPnet.Logging;
using CoAPnet.Protocol;
using CoAPnet.Protocol.Encoding;

namespace RoomControllerSimulator;

sealed class WifiModule
{
    sealed record User(string Salt, string Hash, string Role);

    // The module writes its JSON as plain UTF-8: an accented SSID or name is not \u-escaped.
    static readonly System.Text.Json.JsonSerializerOptions Utf8Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly object _lock = new();
    readonly Dictionary<string, User> _users = [];
    readonly string _mac, _version = "2.4.1", _lease;
    string? _issuedSalt, _psk;
    string _name, _ssid = "", _mode = "dhcp", _ip = "", _mask = "", _gateway = "", _ntpServer = "pool.ntp.org", _bbmdIp = "";
    readonly string[] _dns = ["", "", ""];
    bool _hidden, _bacnet, _fdr, _ntp = true;
    int _bacnetPort = 47808, _instance, _bbmdPort = 47808, _bbmdTtl = 60;

    public WifiModule(SimulatorOptions options)
    {
        _name = $"RC-COM{options.Port}";
        _mac = $"02:54:46:00:{options.Port >> 8 & 0xFF:X2}:{options.Port & 0xFF:X2}";
        _lease = $"192.168.1.{100 + options.Port % 100}";
        _instance = 1000 + options.Port;
        if (options.WifiUser != null)
        {
            var salt = NewSalt();
            _users[options.WifiUser] = new User(salt, Hash(salt, options.WifiPassword), "admin");
        }
    }

    /// <summary>Password hash the host sends (CryptoHelper.HashSaltPassword): hex SHA-256 of ASCII salt + password.</summary>
    public static string Hash(string salt, string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(salt + password)));

    static string NewSalt() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    /// <summary>Answers one CoAP request (an ACK echoing its id and token), or null if it is not a request.</summary>
    public CoapMessage? Handle(byte[] pdu, out string note)
    {
        CoapMessage request;
        try { request = new CoapMessageDecoder(new CoapNetLogger()).Decode(pdu); }
        catch (FormatException e) { note = "undecodable CoAP: " + e.Message; return null; }
        var method = request.Code.Class != 0 ? null : request.Code.Detail switch { 1 => "GET", 2 => "POST", 3 => "PUT", 4 => "DELETE", _ => null };
        var path = string.Join('/', request.Options.Where(o => o.Number == 11).Select(o => Encoding.UTF8.GetString(o.Value)));
        var text = Encoding.UTF8.GetString(request.Payload);
        note = $"{method ?? request.Code.ToString()} {path} {text}";
        if (method == null) return null;

        (int Class, int Detail, string Payload) answer;
        JsonObject? body = null;
        try { body = text.Length == 0 ? [] : JsonNode.Parse(text) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        if (body == null) answer = (4, 0, "");
        else lock (_lock) answer = Route(method, path, body);
        note += $" -> {answer.Class}.{answer.Detail:00} {answer.Payload}";
        return new CoapMessage
        {
            Type = CoapMessageType.Acknowledgement,
            Code = new CoapMessageCode((byte)answer.Class, (byte)answer.Detail),
            Id = request.Id,
            Token = request.Token,
            Payload = Encoding.UTF8.GetBytes(answer.Payload),
        };
    }

    (int, int, string) Route(string method, string path, JsonObject j)
    {
        switch (path, method)
        {
            case ("ping", "GET"): return (2, 5, "pong");
            case ("salt", "GET"): return Salt(j);
            case ("user", "PUT"): return CreateUser(j);
            case ("user", "POST"): return ChangePassword(j);
            case ("ping" or "salt" or "user", _): return (4, 5, "");
            case ("info" or "wifi" or "network" or "bacnet" or "time", "GET" or "POST"):
                if (!Authorized(j, out _)) return (4, 1, "");
                return method == "GET" ? (2, 5, Get(path).ToJsonString(Utf8Json)) : Post(path, j) ? (2, 4, "") : (4, 0, "");
            case ("info" or "wifi" or "network" or "bacnet" or "time", _): return (4, 5, "");
            default: return (4, 4, "");
        }
    }

    // {"un":user} → that user's salt (4.01 if unknown); {} → a fresh salt for the user about to be created.
    (int, int, string) Salt(JsonObject j)
    {
        var user = Str(j, "un");
        if (string.IsNullOrEmpty(user))
        {
            _issuedSalt = NewSalt();
            return (2, 5, new JsonObject { ["s"] = _issuedSalt }.ToJsonString());
        }
        return _users.TryGetValue(user, out var u) ? (2, 5, new JsonObject { ["s"] = u.Salt }.ToJsonString()) : (4, 1, "");
    }

    // {"s","un","ur","up"} (+ "u","p" of an admin once a user exists); the salt must be the one just issued.
    (int, int, string) CreateUser(JsonObject j)
    {
        var (name, hash, salt) = (Str(j, "un"), Str(j, "up"), Str(j, "s"));
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(hash) || string.IsNullOrEmpty(salt)) return (4, 0, "");
        if (_users.ContainsKey(name)) return (4, 3, "");
        if (_users.Count > 0 && !(Authorized(j, out var by) && by.Role == "admin")) return (4, 1, "");
        if (salt != _issuedSalt) return (4, 0, "");
        _users[name] = new User(salt, hash, Str(j, "ur") ?? "user");
        _issuedSalt = null;
        return (2, 1, "");
    }

    (int, int, string) ChangePassword(JsonObject j)
    {
        var (name, hash) = (Str(j, "un"), Str(j, "up"));
        if (!Authorized(j, out var by)) return (4, 1, "");
        if (name == null || string.IsNullOrEmpty(hash) || !_users.TryGetValue(name, out var user)) return (4, 0, "");
        if (by.Role != "admin" && Str(j, "u") != name) return (4, 3, "");
        _users[name] = user with { Hash = hash };
        return (2, 4, "");
    }

    bool Authorized(JsonObject j, out User user) =>
        _users.TryGetValue(Str(j, "u") ?? "", out user!) && string.Equals(Str(j, "p"), user.Hash, StringComparison.OrdinalIgnoreCase);

    JsonObject Get(string path)
    {
        var connected = _ssid != "";
        return path switch
        {
            "info" => new() { ["n"] = _name, ["v"] = _version, ["mac"] = _mac },
            "wifi" => new()
            {
                ["id"] = _ssid, ["sec"] = !connected ? "none" : _psk != null ? "WPA2-PSK" : "open",
                ["wst"] = connected ? "connected" : "disconnected", ["sig"] = connected ? "-52" : "0",
            },
            "network" => new()
            {
                ["ip"] = !connected ? "0.0.0.0" : _mode == "dhcp" ? _lease : _ip,
                ["msk"] = !connected ? "0.0.0.0" : _mode == "dhcp" ? "255.255.255.0" : _mask,
                ["gw"] = !connected ? "0.0.0.0" : _mode == "dhcp" ? "192.168.1.1" : _gateway,
                ["nm"] = _mode, ["ns1"] = _dns[0], ["ns2"] = _dns[1], ["ns3"] = _dns[2],
            },
            "bacnet" => new()
            {
                ["ben"] = _bacnet ? 1 : 0, ["bpt"] = _bacnetPort, ["bin"] = _instance, ["bun"] = 0, ["bln"] = 0,
                ["fdr"] = _fdr ? 1 : 0, ["bmi"] = _bbmdIp, ["bmp"] = _bbmdPort, ["bmt"] = _bbmdTtl,
            },
            _ => new()
            {
                ["t"] = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["ts"] = _ntp ? "ntp" : "rtc", ["tz"] = "UTC",
                ["ntp"] = _ntp ? 1 : 0, ["ntpu"] = _ntpServer, ["ntps"] = !_ntp ? "disabled" : connected ? "synchronized" : "unreachable",
            },
        };
    }

    /// <summary>Applies a POST after checking every field; false (4.00) leaves the settings unchanged.</summary>
    bool Post(string path, JsonObject j)
    {
        switch (path)
        {
            case "info":
                if (Str(j, "n") is not { Length: > 0 } name) return false;
                _name = name;
                return true;
            case "wifi":
                var psk = Str(j, "psk");
                if (Str(j, "id") is not { Length: > 0 and <= 32 } ssid) return false;
                if (j.ContainsKey("psk") && (psk is not { Length: 64 } || !psk.All(char.IsAsciiHexDigit))) return false;
                (_ssid, _psk, _hidden) = (ssid, psk, Flag(j, "hd") ?? false);
                return true;
            case "network":
                var mode = Str(j, "nm");
                var manual = mode is "manual" or "static";
                if (!manual && mode != "dhcp") return false;
                if (manual && !(IsIp(Str(j, "ip")) && IsIp(Str(j, "msk")) && IsIp(Str(j, "gw")))) return false;
                _mode = manual ? "static" : "dhcp";
                if (manual) (_ip, _mask, _gateway) = (Str(j, "ip")!, Str(j, "msk")!, Str(j, "gw")!);
                for (var i = 0; i < 3; i++) _dns[i] = Str(j, $"ns{i + 1}") ?? "";
                return true;
            case "bacnet":
                if (Flag(j, "ben") is not { } enabled) return false;
                if (enabled)
                {
                    var fdr = Flag(j, "fdr") ?? false;
                    if (Int(j, "bpt") is not { } port || port is <= 0 or > 65535) return false;
                    if (fdr && (Int(j, "bmp") is not (> 0 and < 65536) || Int(j, "bmt") is null || !IsIp(Str(j, "bmi")))) return false;
                    (_bacnetPort, _instance, _fdr) = (port, Int(j, "bin") ?? _instance, fdr);
                    if (fdr) (_bbmdPort, _bbmdTtl, _bbmdIp) = (Int(j, "bmp")!.Value, Int(j, "bmt")!.Value, Str(j, "bmi")!);
                }
                _bacnet = enabled;
                return true;
            default: // time
                if (Flag(j, "ntp") is not { } ntp) return false;
                _ntp = ntp;
                if (Str(j, "ntpu") is { Length: > 0 } server) _ntpServer = server;
                return true;
        }
    }

    public string StateJson()
    {
        lock (_lock)
        {
            var users = new JsonObject();
            foreach (var (name, u) in _users) users[name] = new JsonObject { ["salt"] = u.Salt, ["hash"] = u.Hash, ["role"] = u.Role };
            return new JsonObject
            {
                ["users"] = users, ["info"] = Get("info"), ["wifi"] = Get("wifi"), ["psk"] = _psk, ["hidden"] = _hidden,
                ["network"] = Get("network"), ["bacnet"] = Get("bacnet"), ["time"] = Get("time"),
            }.ToJsonString();
        }
    }

    static string? Str(JsonObject j, string key) => j[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static int? Int(JsonObject j, string key) => j[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
    static bool? Flag(JsonObject j, string key) =>
        j[key] is not JsonValue v ? null : v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<int>(out var n) ? n != 0 : null;
    static bool IsIp(string? s) => IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;
}
