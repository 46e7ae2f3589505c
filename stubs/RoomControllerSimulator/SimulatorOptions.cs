// Stand-in for a physical room controller: the identity and state a real unit would carry
// (platform, model, firmware, DB points, log, Wi-Fi module), set from the command line or from code.
using System.Globalization;
using System.Text;

namespace RoomControllerSimulator;

public sealed class SimulatorOptions
{
    public int Port { get; set; } = 7;
    /// <summary>Folder where COM&lt;n&gt; is linked: the program's working directory.</summary>
    public string Dir { get; set; } = ".";
    /// <summary>Application identification text: GAMMA_ID_STR or TRC_ID_STR.</summary>
    public string IdString { get; set; } = "GAMMA_ID_STR";
    public int Platform { get; set; } = 3;
    public int Model { get; set; } = 45;
    public string Firmware { get; set; } = "G1.2.3-45-abc";
    public string AutobootVersion { get; set; } = "1.0.0";
    public string MinibootVersion { get; set; } = "1.0.0";
    public int DbRev { get; set; } = 5;
    public bool Logger { get; set; } = true;
    /// <summary>File whose bytes the auto-bootloader sends as its log (menu 5); null: a generated log.</summary>
    public string? LogFile { get; set; }
    public bool Wifi { get; set; } = true;
    /// <summary>A Wi-Fi module user that already exists (null: factory state, no user).</summary>
    public string? WifiUser { get; set; }
    public string WifiPassword { get; set; } = "Password1!";
    /// <summary>NONE, INTERNAL or EXTERNAL.</summary>
    public string Zigbee { get; set; } = "INTERNAL";
    public bool PackageOk { get; set; } = true;
    public bool UsbLocked { get; set; }
    /// <summary>DB point seeds: id → raw value (int values are 2 bytes big-endian).</summary>
    public Dictionary<ushort, byte[]> Points { get; } = [];
    /// <summary>Unknown DB ids answer VLB_ERROR_INVALID_DB_ID instead of the value 0.</summary>
    public bool StrictDb { get; set; }
    /// <summary>The next N point writes answer VLB_ERROR_SAVE_ERROR, as a unit busy saving does.</summary>
    public int BusyWrites { get; set; }
    /// <summary>Folder for received files; default &lt;Dir&gt;/received/COM&lt;n&gt;.</summary>
    public string? ReceivedDir { get; set; }
    /// <summary>How long the port is gone during a reboot (USB re-enumeration).</summary>
    public int RebootGapMs { get; set; } = 1000;
    /// <summary>Time the auto-bootloader takes to validate a package (menu G).</summary>
    public int PackageValidationMs { get; set; } = 3000;
    /// <summary>Where requests and files are reported; null for silence.</summary>
    public TextWriter? Output { get; set; } = Console.Out;

    public const string Usage = """
        RoomControllerSimulator [options]   (runs until Ctrl+C, then prints the Wi-Fi module state)
          --port N                 link COM<N> (default 7)
          --dir PATH               folder for the COM<N> link (default: current directory)
          --id GAMMA_ID_STR|TRC_ID_STR
          --platform N --model N --firmware TEXT (e.g. G1.2.3-45-abc) --db-rev N
          --autoboot-version X.Y.Z --miniboot-version X.Y.Z
          --logger on|off          DB logger status (gates log download)
          --log-file PATH          bytes sent as the device log (menu 5)
          --wifi on|off            Wi-Fi module present
          --wifi-user NAME --wifi-password PASS   a module user that already exists
          --zigbee none|internal|external
          --package ok|fail        result of package validation (menu G)
          --usb-locked             the application refuses USB access
          --point ID=VALUE         DB seed, repeatable: 0x2000=22, 8192=-5, 0xB20A="text"
          --strict-db              unknown DB ids are errors instead of 0
          --busy-writes N          the next N point writes answer SAVE_ERROR (unit busy)
          --received-dir PATH      where received files are kept (default <dir>/received/COM<N>)
          --reboot-gap-ms N        time the port is gone on reboot (default 1000)
          --package-delay-ms N     package validation time (default 3000)
          --quiet
        """;

    public static SimulatorOptions Parse(string[] args)
    {
        var o = new SimulatorOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            string Value() => ++i < args.Length ? args[i] : throw new ArgumentException($"{arg} needs a value");
            int Int() => ParseInt(Value());
            bool OnOff() => Value().ToLowerInvariant() switch
            {
                "on" or "true" or "yes" or "1" => true,
                "off" or "false" or "no" or "0" => false,
                var v => throw new ArgumentException($"{arg}: expected on or off, got {v}"),
            };
            switch (arg)
            {
                case "--port": o.Port = Int(); break;
                case "--dir": o.Dir = Value(); break;
                case "--id": o.IdString = Value(); break;
                case "--platform": o.Platform = Int(); break;
                case "--model": o.Model = Int(); break;
                case "--firmware": o.Firmware = Value(); break;
                case "--db-rev": o.DbRev = Int(); break;
                case "--autoboot-version": o.AutobootVersion = Value(); break;
                case "--miniboot-version": o.MinibootVersion = Value(); break;
                case "--logger": o.Logger = OnOff(); break;
                case "--log-file": o.LogFile = Value(); break;
                case "--wifi": o.Wifi = OnOff(); break;
                case "--wifi-user": o.WifiUser = Value(); break;
                case "--wifi-password": o.WifiPassword = Value(); break;
                case "--zigbee": o.Zigbee = Value().ToUpperInvariant(); break;
                case "--package": o.PackageOk = Value().ToLowerInvariant() is "ok" or "valid" or "on"; break;
                case "--usb-locked": o.UsbLocked = true; break;
                case "--point": o.AddPoint(Value()); break;
                case "--strict-db": o.StrictDb = true; break;
                case "--busy-writes": o.BusyWrites = Int(); break;
                case "--received-dir": o.ReceivedDir = Value(); break;
                case "--reboot-gap-ms": o.RebootGapMs = Int(); break;
                case "--package-delay-ms": o.PackageValidationMs = Int(); break;
                case "--quiet": o.Output = null; break;
                default: throw new ArgumentException($"unknown option {arg}");
            }
        }
        if (o.Port <= 0) throw new ArgumentException("--port must be positive");
        if (o.Zigbee is not ("NONE" or "INTERNAL" or "EXTERNAL")) throw new ArgumentException("--zigbee: none, internal or external");
        return o;
    }

    /// <summary>Adds a DB seed "ID=VALUE": an integer value is stored as int16 big-endian, anything else as ASCII.</summary>
    public void AddPoint(string spec)
    {
        var eq = spec.IndexOf('=');
        if (eq <= 0) throw new ArgumentException($"--point {spec}: expected ID=VALUE");
        var id = (ushort)ParseInt(spec[..eq]);
        var text = spec[(eq + 1)..];
        Points[id] = TryParseInt(text, out var n) ? Int16(n) : Encoding.ASCII.GetBytes(text.Trim('"'));
    }

    internal static byte[] Int16(int value) => [(byte)(value >> 8), (byte)value];

    static int ParseInt(string s) => TryParseInt(s, out var n) ? n : throw new ArgumentException($"not a number: {s}");

    static bool TryParseInt(string s, out int n) =>
        s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? int.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n)
            : int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
}
