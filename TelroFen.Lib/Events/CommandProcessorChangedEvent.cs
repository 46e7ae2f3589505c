/*
 * Event carrying the previous and current command processor and a VLB_Who value, all settable.
 */
using Redbus.Events;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Enums;

namespace TelroFen.Lib.Events;

public class CommandProcessorChangedEvent : EventBase
{
    public CommandProcessor Previous { get; set; }
    public CommandProcessor Current { get; set; }
    public VLB_Who Who { get; set; }
}
