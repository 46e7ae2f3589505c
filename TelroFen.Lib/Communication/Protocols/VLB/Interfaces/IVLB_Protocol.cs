/*
 * Declares VLB framing: pull one message out of a byte buffer passed by reference, and encode
 * messages, write requests and read requests to bytes.
 */
namespace TelroFen.Lib.Communication.Protocols.VLB.Interfaces;

public interface IVLB_Protocol
{
    VLB_Message ExtractMessage(ref byte[] data);
    byte[] EncodeMessage(VLB_Message message);
    byte[] Encode(VLB_MessageWriteRequest message);
    byte[] Encode(VLB_MessageReadRequest message);
}
