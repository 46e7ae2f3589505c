/*
 * Header plus a raw payload; the common form for encoding and decoding.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_Message : VLB_MessageHeader, IVLB_MessagePayload
{
    public byte[] Payload { get; set; }
}
