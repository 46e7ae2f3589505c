// Stand-in for a physical room controller (thermostat) on a USB serial port: its application
// (VLB commands, DB, Wi-Fi relay), its mini and auto bootloaders (menus, YModem) and its resets,
// which drop and re-create the COM<n> link as USB re-enumeration does.
using System.Text;
using System.Text.RegularExpressions;
using CoAPnet.Protocol.Encoding;

namespace RoomControllerSimulator;

public enum DeviceMode { Application, MiniBootloader, AutoBootloader }

/// <summary>A file the device received by YModem, kept at Path (exactly Size bytes).</summary>
public sealed record ReceivedFile(int Port, char MenuKey, string Name, int Size, string Path);

public sealed partial class Simulator : IDisposable
{
    // VLB_ErrorCode values the device answers with.
    const byte Ok = 0, BadSize = 2, BadDbId = 3, BadCommand = 4, WrongSize = 5, SaveError = 6, BadProperty = 9, Failed = 10, Restricted = 11;
    const ushort PlatformId = 0x207A, ModelId = 0x2012, FirmwareId = 0xB012, LoggerId = 0x1327, DbRevId = 0xD000;
    static readonly ushort[] TextPoints = [0xB000, 0xB20A, FirmwareId];
    static readonly string[] HostTokens = ["A2000", "A2001", "A2002", "A2004"]; // the host strips these from its input

    readonly object _sync = new();
    readonly Dictionary<ushort, byte[]> _eeprom = [], _ram = [];
    readonly List<ReceivedFile> _files = [];
    readonly List<string> _requests = [];
    readonly WifiModule? _wifi;
    readonly CancellationTokenSource _stop = new();
    readonly List<byte> _frame = [];
    PtyLink? _link;
    Thread? _thread;
    bool _inFrame, _packageInFlash;
    string? _pendingFirmware, _pendingAutoboot;

    public Simulator(SimulatorOptions options)
    {
        Options = options;
        LinkPath = Path.GetFullPath(Path.Combine(options.Dir, "COM" + options.Port)); // fixed now: the working directory may change later
        ReceivedDir = Path.GetFullPath(options.ReceivedDir ?? Path.Combine(options.Dir, "received", "COM" + options.Port));
        Firmware = options.Firmware;
        AutobootVersion = options.AutobootVersion;
        ClearEeprom();
        if (options.Wifi) _wifi = new WifiModule(options);
    }

    public SimulatorOptions Options { get; }
    public int Port => Options.Port;
    public DeviceMode Mode { get; private set; } = DeviceMode.Application;
    public string Firmware { get; private set; }
    public string AutobootVersion { get; private set; }
    public string LinkPath { get; }
    public string ReceivedDir { get; }
    public IReadOnlyList<ReceivedFile> ReceivedFiles { get { lock (_sync) return [.. _files]; } }
    /// <summary>One line per request answered, as printed.</summary>
    public IReadOnlyList<string> Requests { get { lock (_sync) return [.. _requests]; } }
    public event Action<ReceivedFile>? FileReceived;
    public event Action<string>? RequestAnswered;
    /// <summary>Raised when the device is back (link re-created) in its new mode after a reset.</summary>
    public event Action<DeviceMode>? Rebooted;

    /// <summary>Current value of a DB point as the application holds it (null if unknown).</summary>
    public byte[]? ReadPoint(ushort id) { lock (_sync) return _ram.TryGetValue(id, out var v) ? [.. v] : null; }

    /// <summary>Users and settings of the Wi-Fi module, as JSON (null without a module).</summary>
    public string? WifiState => _wifi?.StateJson();

    /// <summary>Creates the pty and the COM&lt;n&gt; link and starts answering.</summary>
    public Simulator Start()
    {
        if (_thread != null) return this;
        _link = new PtyLink(LinkPath, _stop.Token);
        Report($"COM{Port} -> {_link.SlavePath}: {Options.IdString}, platform {Options.Platform}, model {Options.Model}, " +
               $"firmware {Firmware}, Wi-Fi {(_wifi != null ? "present" : "absent")}, Zigbee {Options.Zigbee}");
        _thread = new Thread(Run) { IsBackground = true, Name = "COM" + Port };
        _thread.Start();
        return this;
    }

    /// <summary>Unplugs the device: stops it and removes the link.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(10_000);
        _link?.Dispose();
        _link = null;
    }

    void Run()
    {
        try
        {
            while (true)
            {
                var b = _link!.ReadByte(1000);
                if (b >= 0) Feed((byte)b);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Report("device fault: " + e); }
    }

    // Frames are collected between '#' and '!'; outside them, a bootloader takes single characters as menu keys.
    void Feed(byte b)
    {
        if (b == '#') { _inFrame = true; _frame.Clear(); }
        if (_inFrame)
        {
            _frame.Add(b);
            if (b == '!') { _inFrame = false; OnFrame([.. _frame]); }
            else if (_frame.Count > 8192) _inFrame = false;
            return;
        }
        if (Mode != DeviceMode.Application && b is not ((byte)'\r' or (byte)'\n')) OnMenuKey((char)b);
    }

    void OnFrame(byte[] raw)
    {
        var f = VlbFrame.Decode(raw);
        if (f == null) Report("ignored a malformed frame (length, hex or checksum): " + Encoding.ASCII.GetString(raw));
        else if (Mode == DeviceMode.Application) OnApplicationFrame(f);
        else OnBootloaderFrame(f);
    }

    void OnApplicationFrame(VlbFrame f)
    {
        if (Options.UsbLocked)
        {
            if (f.Command == 0x78)
            {
                // Status RESTRICTED_ACCESS; DB id B00B puts 0x0B where SerialPortComm.cs:390-395 reads the status
                // (it parses LLLL..KK as the message), so the lock is seen whether or not that parse is mended.
                Send(new VlbFrame(f.Address, 0x79, 0xB00B, 0xFF, [Restricted]).Encode());
                Answered(f, "APP_STRID_GET_RESPONSE [0B] (USB locked)");
            }
            else Reply(f, (byte)(f.Command + 1), [Restricted], " (USB locked)");
            return;
        }
        switch (f.Command)
        {
            case 0x00: OnRead(f); break;
            case 0x02 or 0x06: OnWrite(f); break;
            case 0x0A: Reply(f, 0x0B, [Ok, .. Encoding.ASCII.GetBytes(Firmware)]); break;
            case 0x0C: Reply(f, 0x0D, [Ok], " (stays in the application)"); break;
            case 0x14: OnWifi(f); break;
            case 0x72:
                lock (_sync) ClearEeprom();
                Reply(f, 0x73, [Ok], " (EEPROM cleared)");
                break;
            case 0x74: Reply(f, 0x75, [Ok]); Reboot(DeviceMode.AutoBootloader); break;
            case 0x76: Reply(f, 0x77, [Ok]); Reboot(DeviceMode.MiniBootloader); break;
            case 0x78:
                SendText(Options.IdString + "\r\n");
                Answered(f, $"\"{Options.IdString}\"");
                break;
            default: Reply(f, (byte)(f.Command + 1), [BadCommand]); break;
        }
    }

    void OnRead(VlbFrame f)
    {
        byte[]? value;
        lock (_sync) _ram.TryGetValue(f.DbId, out value);
        if (f.Property != 0xFF) Reply(f, 0x01, [BadProperty]);
        else if (f.DbId == LoggerId && !Options.Logger) Reply(f, 0x01, [BadDbId], " (no logger)");
        else if (value == null && Options.StrictDb) Reply(f, 0x01, [BadDbId]);
        else Reply(f, 0x01, [Ok, .. value ?? [0, 0]]);
    }

    void OnWrite(VlbFrame f)
    {
        byte status;
        lock (_sync)
        {
            var known = _ram.TryGetValue(f.DbId, out var old);
            var text = TextPoints.Contains(f.DbId) || old is { Length: not 2 };
            status = f.Property != 0xFF ? BadProperty
                : f.DbId is PlatformId or ModelId or FirmwareId or DbRevId or LoggerId ? Restricted
                : !known && Options.StrictDb ? BadDbId
                : f.Payload.Length == 0 ? BadSize
                : !text && f.Payload.Length != 2 ? WrongSize
                : Ok;
            if (status == Ok && Options.BusyWrites > 0)
            {
                Options.BusyWrites--;
                status = SaveError;
            }
            if (status == Ok)
            {
                _ram[f.DbId] = f.Payload;
                if (f.Command == 0x06) _eeprom[f.DbId] = f.Payload; // 0x02 writes RAM only, lost at the next reset
            }
        }
        Reply(f, (byte)(f.Command + 1), [status]);
    }

    void OnWifi(VlbFrame f)
    {
        if (_wifi == null) { Reply(f, 0x15, [Failed], " (no Wi-Fi module)"); return; }
        Reply(f, 0x15, [Ok], " (relayed to the Wi-Fi module)");
        var response = _wifi.Handle(f.Payload, out var note);
        if (response == null) { Report("Wi-Fi module: " + note + " (no answer)"); return; }
        Thread.Sleep(30); // the module answers a moment later
        var encoder = new CoapMessageEncoder();
        for (var pad = 0; ; pad++)
        {
            var frame = new VlbFrame(f.Address, 0x16, f.DbId, f.Property, encoder.Encode(response).ToArray()).Encode();
            var text = Encoding.ASCII.GetString(frame);
            if (pad < 4 && response.Payload is [(byte)'{', ..] && HostTokens.Any(text.Contains))
            {
                response.Payload = [.. response.Payload, (byte)' ']; // JSON whitespace keeps the frame readable
                continue;
            }
            Send(frame);
            Answered($"  Wi-Fi module {note} -> WIFI_RX");
            return;
        }
    }

    void OnBootloaderFrame(VlbFrame f)
    {
        switch (f.Command)
        {
            case 0x78:
                var text = Mode == DeviceMode.MiniBootloader
                    ? $"BOOT1_ID_STR Platform: {Options.Platform} - MINI (Revision {Options.MinibootVersion})\r\n"
                    : $"BOOT2_ID_STR Platform: {Options.Platform} - AUTO (Revision {AutobootVersion})\r\n";
                SendText(text);
                Answered(f, $"\"{text.TrimEnd()}\"");
                break;
            case 0x74: Answered(f, "reset"); Reboot(DeviceMode.AutoBootloader); break;
            case 0x76: Answered(f, "reset"); Reboot(DeviceMode.MiniBootloader); break;
            default: Report($"ignored {f}: the bootloader answers only identification and resets"); break;
        }
    }

    void OnMenuKey(char key)
    {
        var mini = Mode == DeviceMode.MiniBootloader;
        switch (key)
        {
            case '2' when mini: Answered($"menu 2: receive the auto-bootloader"); ReceiveFiles(key); return;
            case '1' when mini: Answered("menu 1: quit to the auto-bootloader"); Reboot(DeviceMode.AutoBootloader); return;
            case '0': Answered("menu 0: quit to the application"); Reboot(DeviceMode.Application); return;
            case '1' or '2' or '3' or '4' or '6' or 'F' when !mini:
                Answered($"menu {key}: receive {key switch { '1' => "the application", '2' => "a standby image", '3' => "fonts", '4' => "a Lua script", '6' => "the Zigbee VCM", _ => "an update package" }}");
                ReceiveFiles(key);
                return;
            case '5' when !mini: Answered("menu 5: send the log"); SendLog(); return;
            case '7' when !mini:
                Sleep(300);
                SendText($"ZIGBEE_DETECT_{Options.Zigbee.ToUpperInvariant()}\r\n");
                Answered($"menu 7: ZIGBEE_DETECT_{Options.Zigbee.ToUpperInvariant()}");
                return;
            case 'G' when !mini:
                Answered("menu G: validate the package in flash");
                Sleep(Options.PackageValidationMs);
                var ok = Options.PackageOk && _packageInFlash;
                SendText(ok ? "Upgrade Package from flash was installed\r\n" : "Upgrade Package from flash failed\r\n");
                Report(ok ? "package installed" : _packageInFlash ? "package rejected" : "no package in flash");
                return;
            case 'a' or 'C' or 'j': return; // abort / YModem feedback characters outside a transfer
        }
        Report($"ignored key 0x{(int)key:X2}");
    }

    /// <summary>Reset: the USB device disappears, then comes back (new pty, same COM number) in its new mode.</summary>
    void Reboot(DeviceMode target)
    {
        Report($"reset to {target}: COM{Port} gone for {Options.RebootGapMs} ms");
        _link!.Dispose();
        _inFrame = false;
        Sleep(Options.RebootGapMs);
        if (target == DeviceMode.Application)
        {
            if (_pendingFirmware != null) { Firmware = _pendingFirmware; _pendingFirmware = null; }
            lock (_sync) LoadRam();
        }
        if (target == DeviceMode.AutoBootloader && _pendingAutoboot != null) { AutobootVersion = _pendingAutoboot; _pendingAutoboot = null; }
        Mode = target;
        _link = new PtyLink(LinkPath, _stop.Token);
        Report($"{target} up: COM{Port} -> {_link.SlavePath}");
        if (target != DeviceMode.Application) SendText(target == DeviceMode.MiniBootloader ? "A2000\r\n" : "A2001\r\n");
        Rebooted?.Invoke(target);
    }

    void ClearEeprom()
    {
        _eeprom.Clear();
        _eeprom[LoggerId] = [0, 0];
        _eeprom[0xB000] = [];
        _eeprom[0xB20A] = [];
        foreach (var (id, value) in Options.Points) _eeprom[id] = value;
        LoadRam();
    }

    void LoadRam()
    {
        _ram.Clear();
        foreach (var (id, value) in _eeprom) _ram[id] = value;
        _ram[PlatformId] = SimulatorOptions.Int16(Options.Platform);
        _ram[ModelId] = SimulatorOptions.Int16(Options.Model);
        _ram[DbRevId] = SimulatorOptions.Int16(Options.DbRev);
        _ram[FirmwareId] = Encoding.ASCII.GetBytes(Firmware);
    }

    void OnFileReceived(char key, string name, byte[] data)
    {
        Directory.CreateDirectory(ReceivedDir);
        ReceivedFile file;
        lock (_sync)
        {
            var number = Directory.GetFiles(ReceivedDir).Length + 1; // files of earlier runs are kept
            file = new ReceivedFile(Port, key, name, data.Length, Path.Combine(ReceivedDir, $"{number}-{Path.GetFileName(name)}"));
            _files.Add(file);
        }
        File.WriteAllBytes(file.Path, data);
        var version = Regex.Match(name, @"\d+\.\d+\.\d+").Value;
        if (key == '1' && version != "")
            _pendingFirmware = Regex.IsMatch(Firmware, @"\d+\.\d+\.\d+") ? Regex.Replace(Firmware, @"\d+\.\d+\.\d+", version) : version;
        if (key == '2' && Mode == DeviceMode.MiniBootloader && version != "") _pendingAutoboot = version;
        if (key == 'F') _packageInFlash = true;
        Report($"received file \"{name}\" ({data.Length} bytes) by menu {key} -> {file.Path}");
        FileReceived?.Invoke(file);
    }

    void Reply(VlbFrame request, byte command, byte[] payload, string note = "")
    {
        Send((request with { Command = command, Payload = payload }).Encode());
        Answered(request, $"{VlbFrame.CommandName(command)} [{Convert.ToHexString(payload)}]{note}");
    }

    void Send(ReadOnlySpan<byte> bytes) => _link!.Write(bytes);
    void SendText(string text) => Send(Encoding.ASCII.GetBytes(text));

    void Sleep(int ms)
    {
        if (_stop.Token.WaitHandle.WaitOne(ms)) throw new OperationCanceledException();
    }

    void Answered(VlbFrame request, string answer) => Answered($"{request} -> {answer}");

    void Answered(string line)
    {
        line = $"[COM{Port} {Mode}] {line}";
        lock (_sync) _requests.Add(line);
        Options.Output?.WriteLine(line);
        RequestAnswered?.Invoke(line);
    }

    void Report(string line) => Options.Output?.WriteLine($"[COM{Port} {Mode}] {line}");
}
