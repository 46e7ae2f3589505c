// Stand-in for SerialPortHardwareWindows (WMI Win32_SerialPort + kernel32 CreateFile), which needs Windows:
// the serial ports are the COM<n> symbolic links in the current working directory whose target exists
// (the simulated room controllers link their pseudo-terminals there; a link disappears while a unit reboots).
using System.Text.RegularExpressions;
using TelroFen.Lib.Communication.SerialPort;

namespace SerialPortLinks;

public sealed partial class SerialPortHardwareLinks : ISerialPortHardwarePlatform
{
    [GeneratedRegex(@"^COM([1-9][0-9]*)$")]
    private static partial Regex PortName();

    public IEnumerable<int> FindSerialPortsPlatform()
    {
        var ports = new List<int>();
        foreach (var path in Directory.EnumerateFileSystemEntries(Directory.GetCurrentDirectory(), "COM*"))
            if (PortName().Match(Path.GetFileName(path)) is { Success: true } m && int.TryParse(m.Groups[1].Value, out var port) && IsLiveLink(path))
                ports.Add(port);
        ports.Sort();
        return ports;
    }

    public bool SerialPortExists(int port) => port > 0 && IsLiveLink(Path.Combine(Directory.GetCurrentDirectory(), "COM" + port));

    // A symbolic link whose target (the pty slave) still exists.
    static bool IsLiveLink(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.LinkTarget != null && info.ResolveLinkTarget(returnFinalTarget: true)?.Exists == true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
