// Stand-in for the CoAPnet package (not served here), written from the program's callers
// (CoAP_Pdu.cs): CoAP options (RFC 7252 §5.4).
namespace CoAPnet.Protocol.Options;

/// <summary>One option: its number (11 = Uri-Path) and its raw value bytes.</summary>
public sealed class CoapMessageOption(int number, byte[] value)
{
    public int Number { get; } = number;
    public byte[] Value { get; } = value;
}

public sealed class CoapMessageOptionFactory
{
    const int UriPathNumber = 11;

    /// <summary>One Uri-Path option holds one path segment, taken verbatim as UTF-8
    /// (RFC 7252 §6.5); a path of several segments needs one option per segment.</summary>
    public CoapMessageOption CreateUriPath(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        if (bytes.Length > 255) throw new ArgumentException("A Uri-Path segment is at most 255 bytes.", nameof(value));
        return new CoapMessageOption(UriPathNumber, bytes);
    }
}
