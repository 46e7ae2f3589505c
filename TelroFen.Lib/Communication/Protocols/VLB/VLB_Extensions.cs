/*
 * Converts VLB messages between their typed forms and the message body sent on the wire. ToArray
 * writes five header bytes (address, command, two-byte id, property) plus the payload as ASCII hex
 * characters, and ToVLB_Message(byte[]) reverses it. VLB_Protocol adds the length, checksum and
 * delimiters around that body. Typed requests and responses pass through VLB_Message via
 * CopyHeader, with a response's status carried as the first payload byte.
 */
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.Protocols.VLB;

public static class VLB_Extensions
{
    /// <summary>
    ///  Copy Header from src to destination
    /// </summary>
    /// <param name="destination"></param>
    /// <param name="source"></param>
    public static void CopyHeader(this IVLB_MessageHeader destination, IVLB_MessageHeader source)
    {
        // Copies the raw fields, which the enum properties of VLB_MessageHeader read; the payload
        // is left alone.
        destination.ComAddress = source.ComAddress;
        destination.CommandType = source.CommandType;
        destination.DataBaseId = source.DataBaseId;
        destination.DataBaseProperty = source.DataBaseProperty;
    }

    /// <summary>
    /// VLB_DB_ID_BLANK and VLB_DB_PROPERTY_BLANK
    /// </summary>
    /// <param name="msg"></param>
    public static void SetBlankDatabaseValue(this IVLB_MessageHeader msg)
    {
        msg.DataBaseIdEnum = VLB_DB_ID.VLB_DB_ID_BLANK;
        msg.DataBasePropertyEnum = VLB_DB_Property.VLB_DB_PROPERTY_BLANK;
    }

    /// <summary>
    /// VLB_DB_ID_PRODUCTION_VALUE and VLB_DB_PROPERTY_TOP_LEVEL
    /// </summary>
    /// <param name="msg"></param>
    public static void SetProductionDatabaseValue(this IVLB_MessageHeader msg)
    {
        msg.DataBaseIdEnum = VLB_DB_ID.VLB_DB_ID_PRODUCTION_VALUE;
        msg.DataBasePropertyEnum = VLB_DB_Property.VLB_DB_PROPERTY_TOP_LEVEL;
    }

    /// <summary>
    /// Two uppercase characters per byte: a header with a 3-byte payload is 8 bytes and 16
    /// characters. A null payload writes the header only.
    /// </summary>
    public static byte[] ToArray(this VLB_Message msg)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);
        writer.Write(msg.ComAddress);
        writer.Write(msg.CommandType);
        // ToVLB_Message undoes this with the same SwapEndian call after ReadUInt16, so the two
        // must change together.
        writer.Write(EndianUtil.SwapEndian(msg.DataBaseId));
        writer.Write(msg.DataBaseProperty);
        if (msg.Payload != null)
        {
            writer.Write(msg.Payload);
        }
        return System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(ms.ToArray()));
    }
    
    /// <summary>
    /// Convert.FromHexString throws on an odd character count or a non-hex character, and the
    /// reader throws if fewer than five bytes remain; anything after the header becomes the
    /// payload, possibly empty.
    /// </summary>
    public static VLB_Message ToVLB_Message(this byte[] data)
    {
        var dataInHexBytes = Convert.FromHexString(System.Text.Encoding.ASCII.GetString(data));
        using var ms = new MemoryStream(dataInHexBytes);
        using var br = new BinaryReader(ms);
        return new VLB_Message
        {
            ComAddress = br.ReadByte(),
            CommandType = br.ReadByte(),
            DataBaseId = EndianUtil.SwapEndian(br.ReadUInt16()),
            DataBaseProperty = br.ReadByte(),
            Payload = dataInHexBytes.Skip((int)ms.Position).ToArray()
        };
    }
    
    /// <summary>
    /// Returns the same object, not a copy.
    /// </summary>
    public static VLB_Message ToVLB_Message(this VLB_MessageWriteRequest src)
    {
        return src;
    }

    /// <summary>
    /// Status only, the layout ToVLB_MessageWriteResponse reads back.
    /// </summary>
    public static VLB_Message ToVLB_Message(this VLB_MessageWriteResponse src)
    {
        var message = new VLB_Message();
        message.Payload = [src.Status];
        message.CopyHeader(src);
        return message;
    }

    /// <summary>
    /// Empty payload, so ToArray emits only the header.
    /// </summary>
    public static VLB_Message ToVLB_Message(this VLB_MessageReadRequest src)
    {
        var message = new VLB_Message();
        message.Payload = Array.Empty<byte>();
        message.CopyHeader(src);
        return message;
    }
    
    public static VLB_Message ToVLB_Message(this VLB_MessageReadResponse src)
    {
        var message = new VLB_Message();
        message.CopyHeader(src);
        // ToVLB_MessageReadResponse reads the status back from the first byte of this combined
        // payload.
        message.Payload = src.Status.Concat(src.Payload);
        return message;
    }
    
    public static VLB_MessageWriteRequest ToVLB_MessageWriteRequest(this VLB_Message src)
    {
        var messageWrite = new VLB_MessageWriteRequest
        {
            Payload = src.Payload
        };
        messageWrite.CopyHeader(src);
        return messageWrite;
    }
    
    public static VLB_MessageWriteResponse ToVLB_MessageWriteResponse(this VLB_Message src)
    {
        var messageWriteResponse = new VLB_MessageWriteResponse();
        messageWriteResponse.CopyHeader(src);
        // Needs at least the status byte; an empty payload throws InvalidDataException.
        if (src.Payload.Length < 1)
        {
            throw new InvalidDataException("Not enough payload data");
        }
        messageWriteResponse.Status = src.Payload[0];
        return messageWriteResponse;
    }
    
    public static VLB_MessageReadRequest ToVLB_MessageReadRequest(this VLB_Message src)
    {
        var messageRead = new VLB_MessageReadRequest();
        messageRead.CopyHeader(src);
        return messageRead;
    }
    
    public static VLB_MessageReadResponse ToVLB_MessageReadResponse(this VLB_Message src)
    {
        var messageReadResponse = new VLB_MessageReadResponse();
        if (src.Payload.Length < 1)
        {
            throw new InvalidDataException("Not enough payload data");
        }
        messageReadResponse.CopyHeader(src);
        messageReadResponse.Status =  src.Payload[0];
        // The response payload is derived from the full payload by Right(1).
        messageReadResponse.Payload = src.Payload.Right(1);
        return messageReadResponse;
    }
    
    public static bool IsVLB_Message(this byte[] bytes)
    {
        // Convert byte array to string using a suitable encoding (e.g., UTF-8 or ASCII)
        string message = System.Text.Encoding.UTF8.GetString(bytes).Trim();

        return message.IsVLB_Message();
    }

    public static bool IsVLB_Message(this string message)
    {
        // Surrounding whitespace such as a trailing line ending is ignored; an empty string gives
        // false.
        var normalized = message.Trim();
        // Check if the string starts with '#' and ends with '!'
        return normalized.StartsWith("#") && normalized.EndsWith("!");
    }

    // Strip the VLB_Message characters '#' and '!'
    public static byte[] TrimVLB_Message(this byte[] bytes)
    {
        // Drops one byte at each end without checking them, so pass a frame already confirmed by
        // IsVLB_Message and free of surrounding whitespace; fewer than two bytes give an empty
        // array.
        return bytes.Skip(1).Take(bytes.Length - 2).ToArray();
    }
}
