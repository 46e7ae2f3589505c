/*
 * Helpers on message objects. GetString decodes the payload as ASCII and removes every NUL
 * character, so a zero-padded string comes back without padding. Each Encode overload passes a
 * request to the given protocol to be framed.
 */
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;

namespace TelroFen.Lib.Communication.Protocols.VLB;

public static class VLB_Message_Extensions
{
    public static string GetString(this VLB_Message message)
    {
        var result = System.Text.Encoding.ASCII.GetString(message.Payload);
        if (!string.IsNullOrEmpty(result))
        {
            return result.Replace("\0", string.Empty);    
        }

        return result;
    }

    public static byte[] Encode(this VLB_MessageReadRequest message, IVLB_Protocol protocol)
    {
        return protocol.Encode(message);
    }
    
    public static byte[] Encode(this VLB_MessageWriteRequest message, IVLB_Protocol protocol)
    {
        return protocol.Encode(message);
    }
}
