/*
 * Declares a parser that takes raw bytes by reference and exposes the current command processor
 * and the Zigbee presence, which can be forced to unknown.
 */
using TelroFen.Lib.Enums;

namespace TelroFen.Lib.Communication.Protocols.VLB.Interfaces
{
    public interface IVLB_Who
    {
        CommandProcessor CurrentCommandProcessor { get; set; }
        ZigbeePresence Zigbee { get; }

        void ForceUnknownZigbeePresence();
        void ParseData(ref byte[] data);
    }
}
