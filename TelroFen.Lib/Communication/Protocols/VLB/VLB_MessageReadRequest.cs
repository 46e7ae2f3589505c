/*
 * A header-only message: read requests carry no payload bytes.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_MessageReadRequest : VLB_MessageHeader
{
    
}
