// Stand-in for the CoAPnet package (not served here), written from the program's callers
// (CoAP_Pdu.cs, WifiHelper.cs): the CoAP message model of RFC 7252.
using CoAPnet.Protocol.Options;

namespace CoAPnet.Protocol;

/// <summary>The 2-bit message type of the CoAP header (RFC 7252 §3).</summary>
public enum CoapMessageType { Confirmable = 0, NonConfirmable = 1, Acknowledgement = 2, Reset = 3 }

/// <summary>A request method or response code, written "class.detail" (e.g. 2.05).</summary>
public sealed class CoapMessageCode
{
    public CoapMessageCode(byte @class, byte detail)
    {
        if (@class > 7 || detail > 31) throw new ArgumentOutOfRangeException(nameof(@class), $"Invalid CoAP code {@class}.{detail:00}");
        Class = @class;
        Detail = detail;
    }

    public byte Class { get; }
    public byte Detail { get; }
    public override string ToString() => $"{Class}.{Detail:00}";
}

public static class CoapMessageCodes
{
    public static CoapMessageCode Get { get; } = new(0, 1);
    public static CoapMessageCode Post { get; } = new(0, 2);
    public static CoapMessageCode Put { get; } = new(0, 3);
    public static CoapMessageCode Created { get; } = new(2, 1);
    public static CoapMessageCode Changed { get; } = new(2, 4);
    public static CoapMessageCode Content { get; } = new(2, 5);
    public static CoapMessageCode Unauthorized { get; } = new(4, 1);
    public static CoapMessageCode Forbidden { get; } = new(4, 3);
}

public sealed class CoapMessage
{
    public CoapMessageType Type { get; set; }
    public CoapMessageCode Code { get; set; } = CoapMessageCodes.Get;
    public ushort Id { get; set; }
    /// <summary>0 to 8 bytes; empty when the message carries no token.</summary>
    public byte[] Token { get; set; } = [];
    public List<CoapMessageOption> Options { get; set; } = [];
    /// <summary>Empty when the message has no payload.</summary>
    public byte[] Payload { get; set; } = [];
}
