/*
 * Frames and unframes VLB messages sent as ASCII text: '#', four hex characters of length, the hex
 * body from ToArray, two hex checksum characters, then '!'. The length counts body plus checksum
 * characters, and the CRC8 covers the length and body characters. EncodeMessage builds a frame.
 * ExtractMessage takes at most one frame from the front of a receive buffer passed by ref, trims
 * the buffer, and publishes a VLB_ErrorEvent for each frame it throws away.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Redbus.Interfaces;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.Protocols.VLB;

public class VLB_Protocol(IEventBus globalEventBus) : IVLB_Protocol
{
    public const byte START_DELIMITER = 0x23; // '#'
    public const byte END_DELIMITER = 0x21; // '!'
    public const int START_DELIMITER_LENGTH = 1;
    public const int LENGTH_VALUE_LENGTH = 4;
    public const int COM_ADDRESS_LENGTH = 2;
    public const int COMMAND_TYPE_LENGTH = 2;
    public const int DATABASE_ID_LENGTH = 4;
    public const int DATABASE_PROPERTY_LENGTH = 2;
    public const int CHECKSUM_LENGTH = 2;   // ASCII encoded
    public const int END_DELIMITER_LENGTH = 1;
    public const int HEADER_LENGTH = START_DELIMITER_LENGTH + LENGTH_VALUE_LENGTH; // "#" + "0000"
    /// <summary>
    /// 12 is a five-byte header as 10 hex characters plus 2 checksum characters, so the smallest
    /// frame is 1 + 4 + 12 + 1 = 18 bytes.
    /// </summary>
    public const int MINIMAL_LENGTH_VALUE = 6 + 1 + 1 + 2 + 1 + 1; // Minimal Load Browser packet
    public const int MINIMAL_PACKET_LENGTH = 18;
    public int FindStartDelimiter(byte[] data) => Array.IndexOf(data, START_DELIMITER);
    public int FindEndDelimiter(byte[] data) => Array.IndexOf(data, END_DELIMITER);
    
    private void ReportError(VLB_ErrorCode code, TelroFenException exception)
    {
        globalEventBus?.Publish(new VLB_ErrorEvent(this, code, exception));
    }
    
    /// <summary>
    /// A null result means either no complete frame yet or a discarded frame; after a discard, data
    /// may already start with the next frame.
    /// </summary>
    public VLB_Message ExtractMessage(ref byte[] data)
    {
        var start = FindStartDelimiter(data);
        if (start < 0)
        {
            // No '#' at all, so no byte here can begin a frame.
            data = [];
            return null;
        }
        
        data =  data.Skip(start).ToArray();
        var end  = FindEndDelimiter(data);
        if (end < 0) return null; // Packet not complete yet
        
        // end indexes the first '!', so end + 1 is the frame length.
        int availableBytes = end + 1;
        if (availableBytes < MINIMAL_PACKET_LENGTH)
        {
            ReportError(VLB_ErrorCode.VLB_ERROR_INVALID_MSG_SIZE,
                TelroFenExceptions.VLB_MessageTooShort(
                    availableBytes, MINIMAL_PACKET_LENGTH));
            data = data.Skip(end + 1).ToArray();
            return null;
        }
        
        var input = System.Text.Encoding.ASCII.GetString(data, 
            START_DELIMITER_LENGTH, 
            end - START_DELIMITER_LENGTH); 
        // '#' is not hex, so a second start delimiter before the '!' also fails here.
        var isHex = Regex.Match(input,@"^[A-F0-9]+$", RegexOptions.IgnoreCase).Success;
        if (!isHex)
        {
            ReportError(VLB_ErrorCode.VLB_ERROR_CMD_UNPARSABLE, TelroFenExceptions.VLB_MessageUnparsable());
            data =  data.Skip(end + 1).ToArray();
            return null;
        }
        var length = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(data.Skip(START_DELIMITER_LENGTH).Take(LENGTH_VALUE_LENGTH).ToArray()), 16);
        // The '!' must sit at index 5 + length: for length 12, end is 17.
        if (length < MINIMAL_LENGTH_VALUE || length + HEADER_LENGTH != end)
        {
            ReportError(VLB_ErrorCode.VLB_ERROR_INVALID_MSG_SIZE, 
                TelroFenExceptions.VLB_MessageWrongLength(length, end - HEADER_LENGTH));
            data =  data.Skip(end + 1).ToArray();
            return null;
        }
        var receivedCrc  = System.Text.Encoding.ASCII.GetString(data.Skip(end - CHECKSUM_LENGTH).Take(CHECKSUM_LENGTH).ToArray());
        var receivedValue = Convert.FromHexString(receivedCrc)[0];
        var calculatedValue = CRC8_Sum.ComputeCrc(data.Skip(START_DELIMITER_LENGTH).Take(end - START_DELIMITER_LENGTH - CHECKSUM_LENGTH).ToArray());
        if (receivedValue != calculatedValue)
        {
            ReportError(VLB_ErrorCode.VLB_ERROR_INVALID_CHECKSUM, TelroFenExceptions.VLB_MessageBadCRC(receivedCrc,  calculatedValue.ToHex()));
            data =  data.Skip(end + 1).ToArray();
            return null;
        }
        var hexData = data.Skip(HEADER_LENGTH).Take(length - CHECKSUM_LENGTH).ToArray();
        // Trimmed before decoding so a body that fails to parse is still consumed.
        data = data.Skip(end + 1).ToArray();
        try
        {
            // Still throws when length is odd, since Convert.FromHexString needs an even character
            // count.
            return hexData.ToVLB_Message();
        }
        catch (Exception e)
        {
            ReportError(VLB_ErrorCode.VLB_ERROR_CMD_UNPARSABLE, TelroFenExceptions.VLB_MessageErrorParse(e, System.Text.Encoding.ASCII.GetString(hexData)));
        }

        return null;
    }
    
    protected byte[] ToHexString(byte[] data) => System.Text.Encoding.ASCII.GetBytes(Convert.ToHexString(data));
    
    public byte[] EncodeMessage(VLB_Message message)
    {
        using var ms = new MemoryStream();
        using var writer = new BinaryWriter(ms);

        byte[] messageBytes = message.ToArray();
        // Counts ASCII characters: a read request with no payload gives 10 + 2 = 12, which
        // ExtractMessage expects as the plain hex text 000C.
        byte[] messageLength = ToHexString(BitConverter.GetBytes(EndianUtil.SwapEndian((ushort) (messageBytes.Length + CHECKSUM_LENGTH))));
        
        // Start Delimiter
        writer.Write(START_DELIMITER);
        // Message length is the message plus 2 bytes for CRC
        writer.Write(messageLength);

        writer.Write(messageBytes);
        
        // Same span ExtractMessage checks: length and body, not '#'.
        writer.Write(ToHexString([CRC8_Sum.ComputeCrc([..messageLength, ..messageBytes])]));
        // End Delimiter
        writer.Write(END_DELIMITER);
        return ms.ToArray();
    }

    public byte[] Encode(VLB_MessageWriteRequest message)
    {
        return EncodeMessage(message.ToVLB_Message());
    }
    
    public byte[] Encode(VLB_MessageReadRequest message)
    {
        return EncodeMessage(message.ToVLB_Message());
    }
}
