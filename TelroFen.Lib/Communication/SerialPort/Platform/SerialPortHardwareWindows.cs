/*
 * Lists usable serial ports on Windows. FindSerialPortsPlatform uses ListValidDevice to query WMI
 * Win32_SerialPort for devices whose PNP device ID has a USB vendor and product pair matching an
 * entry in SerialPortHardware.UsbAllowedId. It then tests each of those COM ports in parallel with
 * CreateFile through ValidatePort, keeping those that open or are refused with access denied.
 * SerialPortExists checks a single port, running the same vendor and product check for that port
 * before the open test. Verbose logs go to the logger from the static service provider, and
 * ValidatePort logs only for port numbers below 10.
 */
using Microsoft.Win32.SafeHandles;
using TelroFen.Lib.Extensions;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.AppGeneral;

namespace TelroFen.Lib.Communication.SerialPort.Platform;

public class SerialPortHardwareWindows : ISerialPortHardwarePlatform
{
    /// <summary>
    /// Combined into the access mask and creation disposition passed to CreateFile.
    /// </summary>
    private const uint GENERIC_READ = 0x80000000;
    private const int GENERIC_WRITE = unchecked(0x40000000);
    private const int OPEN_EXISTING = 3;

    /// <summary>
    /// SetLastError = true keeps the Win32 error code so Marshal.GetLastWin32Error can read it
    /// after a failed open.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern SafeFileHandle CreateFile(string? lpFileName,
        [MarshalAs(UnmanagedType.U4)] uint dwDesiredAccess,
        [MarshalAs(UnmanagedType.U4)] uint dwShareMode,
        IntPtr lpSecurityAttributes,
        [MarshalAs(UnmanagedType.U4)] uint dwCreationDisposition,
        [MarshalAs(UnmanagedType.U4)] uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll")]
    private static extern uint GetLastError();

    private const uint ERROR_ACCESS_DENIED = 5;

    //https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-
    private enum FileCreateError : uint
    {
        SUCCESS = 0,
        ERROR_INVALID_FUNCTION = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_TOO_MANY_OPEN_FILES = 4,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_HANDLE = 6,
        ERROR_ARENA_TRASHED = 7,
        ERROR_NOT_ENOUGH_MEMORY = 8,
        ERROR_INVALID_BLOCK = 9,
        ERROR_BAD_ENVIRONMENT = 10,
        ERROR_BAD_FORMAT = 11,
        ERROR_INVALID_ACCESS = 12,
        ERROR_INVALID_DATA = 13,
        ERROR_OUTOFMEMORY = 14,
        ERROR_INVALID_DRIVE = 15,
    }


    /// <summary>
    /// Returns true when the port opens for read and write, or when the open fails with access
    /// denied, which still counts as the port existing. When validate_pid is set, the port must
    /// first pass the allowed USB id check.
    /// </summary>
    private static bool ValidatePort(int port, bool validate_pid)
    {
        if (port < 10)
            StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>()
                .Verbose($"ValidatePort {port} [START]");
        if (validate_pid && !IsUsbPortValid(port))
        {
            if (port < 10)
                StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>()
                    .Verbose($"ValidatePort {port} [DONE] [WARNING] [wrong VID/PID]");
            return false;
        }

        // Share mode 0 asks for exclusive access. The handle is disposed at the end of the method,
        // so the port is closed again right after the test.
        using var handle = CreateFile(port.ToFilenamePort(), GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero,
            OPEN_EXISTING, 0, IntPtr.Zero);
        // The error is read only for an invalid handle; a successful open records 0.
        var error = handle.IsInvalid ? (uint)Marshal.GetLastWin32Error() : 0;
        if (port < 10)
        {
            var result = "OK";
            var error_string = "";
            if (handle.IsInvalid)
            {
                // Codes named in FileCreateError are logged by name, and any other code as its
                // number in brackets.
                error_string = Enum.IsDefined(typeof(FileCreateError), error)
                    ? Enum.GetName(typeof(FileCreateError), error) ?? ""
                    : $"[{error}]";
                // Access denied is logged as WARNING rather than ERROR because the method still
                // returns true for it.
                result = error == ERROR_ACCESS_DENIED ? "WARNING" : "ERROR";
            }

            StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>()
                .Verbose($"ValidatePort {port} [DONE] [{result}] {error_string}");
        }

        // A failed open with error 2 returns false; with error 5 it returns true.
        return !handle.IsInvalid || ERROR_ACCESS_DENIED == error;
    }

    /// <summary>
    /// The WMI query is limited to DeviceID COM{port}. Returns true if any matching device has an
    /// ID containing VID_1A2B&amp;PID_3C4D style hex groups that, parsed as 0x1A2B and 0x3C4D,
    /// match an allowed entry. Returns false when no device matches.
    /// </summary>
    private static bool IsUsbPortValid(int port)
    {
        using var search = new ManagementObjectSearcher($"SELECT * FROM Win32_SerialPort WHERE DeviceID=\"COM{port}\"");
        using var portDevices = search.Get();

        foreach (var portDevice in portDevices)
        {
            var deviceId = portDevice["PNPDeviceID"].ToString().ToUpperString();
            var match = Regex.Match(deviceId, @"VID_(?<vendor_id>[0-9A-F]{4})&PID_(?<product_id>[0-9A-F]{4})",
                RegexOptions.IgnoreCase);
            if (match.Success && SerialPortHardware.UsbAllowedId.Any(x => x.IsMatch(
                    Convert.ToUInt32(match.Groups["vendor_id"].Value, 16),
                    Convert.ToUInt32(match.Groups["product_id"].Value, 16))))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Applies the same vendor and product match to every serial port WMI reports, turning a
    /// DeviceID such as COM7 into 7. An exception for one device, such as a missing ID or a
    /// non-numeric suffix, skips only that device.
    /// </summary>
    private IEnumerable<int> ListValidDevice()
    {
        var ports = new List<int>();
        using var search = new ManagementObjectSearcher("SELECT * FROM Win32_SerialPort");
        using var portDevices = search.Get();

        foreach (var device in portDevices)
            try
            {
                var deviceId = device["PNPDeviceID"].ToString().ToUpperString();
                var match = Regex.Match(deviceId, @"VID_(?<vendor_id>[0-9A-F]{4})&PID_(?<product_id>[0-9A-F]{4})",
                    RegexOptions.IgnoreCase);
                if (match.Success && SerialPortHardware.UsbAllowedId.Any(x =>
                        x.IsMatch(Convert.ToUInt32(match.Groups["vendor_id"].Value, 16),
                            Convert.ToUInt32(match.Groups["product_id"].Value, 16))))
                    ports.Add(Convert.ToInt32(device["DeviceID"].ToString().Replace("COM", "")));
            }
            catch (Exception e)
            {
                //ignore
            }

        return ports;
    }

    public IEnumerable<int> FindSerialPortsPlatform()
    {
        StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>()
            .Verbose("FindSerialPortsPlatform [START]");
        // A BlockingCollection is used because Parallel.ForEach adds from several threads. The
        // result follows the order in which checks complete, not port order.
        var ports = new BlockingCollection<int>();

        Parallel.ForEach<int>(ListValidDevice(), i =>
        {
            // The id check is skipped here because ListValidDevice has already applied it.
            if (ValidatePort(i, false))
                ports.Add(i);
        });
        StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>()
            .Verbose($"FindSerialPortsPlatform [DONE] {ports.Count}");

        return ports;
    }

    public bool SerialPortExists(int port)
    {
        // Unlike the listing path, this runs the USB id check itself before the open test.
        return ValidatePort(port, true);
    }
}
