/*
 * Declares Redbus event payloads about COM ports, device lists, control flows, transfers and
 * protocol responses. Constructors and factories store the values they are given as they are. The
 * one exception is SerialPortEvent, which turns a null added or removed list into an empty one.
 */
using Redbus.Events;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.YModem;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events.Abstracts;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.Events;

/// <summary>The COM ports present, and which appeared or disappeared since the last scan.</summary>
public class SerialPortEvent : EventBase
{
    public SerialPortEvent(IEnumerable<int> ports, IEnumerable<int>? portsAdded, IEnumerable<int>? portsRemoved)
    {
        Ports = ports;
        // Added and removed become empty collections when null, so handlers can enumerate them
        // without a null check. Ports is not checked.
        PortsAdded = portsAdded ?? [];
        PortsRemoved = portsRemoved ?? [];
    }

    public IEnumerable<int> Ports { get; }
    public IEnumerable<int> PortsAdded { get; }
    public IEnumerable<int> PortsRemoved { get; }
}

public class DevicesChanged : EventBase
{
    /// <summary>
    /// All four collections are stored by reference.
    /// </summary>
    public DevicesChanged(DeviceId[] selected, List<DeviceId> added, List<DeviceId> removed, List<DeviceContext> all)
    {
        Selected = selected;
        Added = added;
        Removed = removed;
        AllDevices = all;
    }

    public DeviceId[] Selected { get; }
    public List<DeviceId> Added { get; }
    public List<DeviceId> Removed { get; }
    public List<DeviceContext> AllDevices { get; }
}

public class StepChangedEvent : EventBase;

public class ControlFlowOnHoldEvent : EventBase
{
    /// <summary>
    /// The private init means only Create can set this value.
    /// </summary>
    public bool IsOnHold { get; private init; }

    public static ControlFlowOnHoldEvent Create(bool isOnHold) => new() { IsOnHold = isOnHold };
}

public class ControlFlowPackageStepEvent : EventBase
{
    public PackageStep Step { get; private init; } = null!;

    public static ControlFlowPackageStepEvent Create(PackageStep step) => new() { Step = step };
}

public class ControlFlowFileTransferProgressEvent : EventBase
{
    public PackageStep Step { get; private init; } = null!;
    /// <summary>
    /// BlockNumber and Stage can still be set after creation, while Step and TotalPacketNumber are
    /// fixed by Create.
    /// </summary>
    public BlockCounter BlockNumber { get; set; } = BlockCounter.Empty;
    public BlockCounter TotalPacketNumber { get; private init; } = BlockCounter.Empty;
    public ControlFlowFileTransferProgressEventStage Stage { get; set; }
    /// <summary>
    /// For example, block 25 of 100 gives 0.25. When TotalPacketNumber's IntCounter is 0, the float
    /// division gives NaN (0/0) or infinity instead of throwing.
    /// </summary>
    public float Progress => BlockNumber.IntCounter / (float)TotalPacketNumber.IntCounter;

    public static ControlFlowFileTransferProgressEvent Create(PackageStep step, BlockCounter blockNumber, BlockCounter totalPacketNumber)
        => new() { Step = step, BlockNumber = blockNumber, TotalPacketNumber = totalPacketNumber };
}

public class GammaResponseEvent : EventBase
{
    public GammaResponse Response { get; set; }
}

public class ZigbeePresenceChangedEvent : EventBase
{
    public ZigbeePresence Previous { get; set; }
    public ZigbeePresence Current { get; set; }
    /// <summary>
    /// Starts as null despite its non-nullable type, so whoever builds the event has to set it.
    /// </summary>
    public VLB_Who Who { get; set; } = null!;
}

/// <summary>
/// Fixes the source type to VLB_Protocol and the code type to VLB_ErrorCode.
/// </summary>
public class VLB_ErrorEvent : AbstractErrorEvent<VLB_Protocol, VLB_ErrorCode>
{
    public VLB_ErrorEvent(VLB_Protocol source, VLB_ErrorCode code, TelroFenException exception) : base(source, code, exception)
    {
    }
}
