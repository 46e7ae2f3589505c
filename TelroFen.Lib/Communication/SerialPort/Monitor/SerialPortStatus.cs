/*
 * Holds one poll result: the sorted detected ports and, when they differ from the known set, the
 * added and removed ports; HasChanged needs one of those lists to be non-empty.
 */
using System.Collections.Generic;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Communication.SerialPort.Monitor;

public class SerialPortStatus
{
    public static readonly SerialPortStatus Empty = new();
    public IEnumerable<int> Ports { get; set; }
    public IEnumerable<int>? PortsAdded { get; set; }
    public IEnumerable<int>? PortsRemoved { get; set; }

    public bool HasChanged => PortsAdded?.IsNotEmpty() is true || PortsRemoved?.IsNotEmpty() is true;
}
