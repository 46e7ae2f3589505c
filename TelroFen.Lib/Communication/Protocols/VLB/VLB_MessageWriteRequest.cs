/*
 * A write request is a complete message with its payload.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_MessageWriteRequest: VLB_Message
{
    
}
