// Stand-in for the CoAPnet package (not served here), written from the program's callers
// (CoAP_Pdu.cs): the RFC 7252 §3 wire format, without networking.
using CoAPnet.Logging;
using CoAPnet.Protocol.Options;

namespace CoAPnet.Protocol.Encoding;

public sealed class CoapMessageEncoder
{
    public ArraySegment<byte> Encode(CoapMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var token = message.Token ?? [];
        if (token.Length > 8) throw new ArgumentException("A CoAP token is at most 8 bytes.", nameof(message));
        var code = message.Code ?? throw new ArgumentException("The message has no code.", nameof(message));

        var output = new List<byte>
        {
            (byte)(0x40 | ((int)message.Type & 3) << 4 | token.Length), // version 1, type, token length
            (byte)(code.Class << 5 | code.Detail),
            (byte)(message.Id >> 8), (byte)message.Id,
        };
        output.AddRange(token);

        var previous = 0;
        foreach (var option in (message.Options ?? []).OrderBy(o => o.Number)) // stable: repeated options keep their order
        {
            var value = option.Value ?? [];
            var delta = option.Number - previous;
            previous = option.Number;
            output.Add((byte)(Nibble(delta) << 4 | Nibble(value.Length)));
            Extend(output, delta);
            Extend(output, value.Length);
            output.AddRange(value);
        }

        if (message.Payload is { Length: > 0 } payload)
        {
            output.Add(0xFF);
            output.AddRange(payload);
        }
        return new ArraySegment<byte>([.. output]);
    }

    static int Nibble(int n) => n < 13 ? n : n < 269 ? 13 : n < 65805 ? 14 : throw new ArgumentException($"CoAP option delta or length {n} is too large.");

    static void Extend(List<byte> output, int n)
    {
        if (n >= 269) { output.Add((byte)((n - 269) >> 8)); output.Add((byte)(n - 269)); }
        else if (n >= 13) output.Add((byte)(n - 13));
    }
}

/// <summary>Decodes one CoAP message; malformed input is logged at Error and throws <see cref="FormatException"/>.</summary>
public sealed class CoapMessageDecoder(CoapNetLogger logger)
{
    public CoapMessage Decode(ArraySegment<byte> buffer)
    {
        var data = buffer.AsSpan();
        if (data.Length < 4) Fail($"CoAP message of {data.Length} bytes is shorter than its 4-byte header.");
        if (data[0] >> 6 != 1) Fail($"Unsupported CoAP version {data[0] >> 6}.");
        var tokenLength = data[0] & 0x0F;
        if (tokenLength > 8) Fail($"Invalid CoAP token length {tokenLength}.");
        if (data.Length < 4 + tokenLength) Fail("CoAP message ends inside its token.");

        var message = new CoapMessage
        {
            Type = (CoapMessageType)(data[0] >> 4 & 3),
            Code = new CoapMessageCode((byte)(data[1] >> 5), (byte)(data[1] & 0x1F)),
            Id = (ushort)(data[2] << 8 | data[3]),
            Token = data.Slice(4, tokenLength).ToArray(),
        };
        var pos = 4 + tokenLength;

        var number = 0;
        while (pos < data.Length && data[pos] != 0xFF)
        {
            var header = data[pos++];
            number += ReadExtended(data, ref pos, header >> 4);
            var length = ReadExtended(data, ref pos, header & 0x0F);
            if (pos + length > data.Length) Fail($"CoAP option {number} ends past the message.");
            message.Options.Add(new CoapMessageOption(number, data.Slice(pos, length).ToArray()));
            pos += length;
        }

        if (pos < data.Length) // payload marker
        {
            if (++pos == data.Length) Fail("CoAP payload marker is followed by no payload.");
            message.Payload = data[pos..].ToArray();
        }

        logger.Publish(CoapNetLogMessageLevel.Debug,
            $"Decoded CoAP message type {message.Type}, code {message.Code}, id {message.Id}, {message.Options.Count} option(s), {message.Payload.Length} payload byte(s).");
        return message;
    }

    int ReadExtended(ReadOnlySpan<byte> data, ref int pos, int nibble)
    {
        var size = nibble switch { < 13 => 0, 13 => 1, 14 => 2, _ => -1 };
        if (size < 0) Fail("Reserved CoAP option nibble 15.");
        if (pos + size > data.Length) Fail("CoAP message ends inside an option header.");
        var value = size == 0 ? nibble : size == 1 ? data[pos] + 13 : (data[pos] << 8 | data[pos + 1]) + 269;
        pos += size;
        return value;
    }

    void Fail(string reason)
    {
        logger.Publish(CoapNetLogMessageLevel.Error, reason);
        throw new FormatException(reason);
    }
}
