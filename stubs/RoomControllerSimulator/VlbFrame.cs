// Stand-in for the room controller firmware's VLB frame codec (the device end of the
// '#' LLLL hex KK '!' protocol the program speaks over USB serial).
using System.Text;

namespace RoomControllerSimulator;

/// <summary>A VLB message: COM address, command, DB id (big-endian on the wire), DB property, payload.</summary>
public sealed record VlbFrame(byte Address, byte Command, ushort DbId, byte Property, byte[] Payload)
{
    /// <summary>Decodes "#LLLL&lt;hex&gt;KK!"; null when the length, hex or checksum is wrong.</summary>
    public static VlbFrame? Decode(ReadOnlySpan<byte> raw)
    {
        if (raw.Length < 18 || raw[0] != '#' || raw[^1] != '!') return null;
        var body = Encoding.ASCII.GetString(raw[1..^1]);
        if (!IsHex(body) || Convert.ToInt32(body[..4], 16) != body.Length - 4) return null;
        var sum = 0;
        foreach (var c in body[..^2]) sum += c;
        if ((byte)sum != Convert.ToByte(body[^2..], 16)) return null;
        var message = body[4..^2];
        if (message.Length % 2 != 0) return null;
        var b = Convert.FromHexString(message);
        return new VlbFrame(b[0], b[1], (ushort)(b[2] << 8 | b[3]), b[4], b[5..]);
    }

    public byte[] Encode()
    {
        var message = Convert.ToHexString([Address, Command, (byte)(DbId >> 8), (byte)DbId, Property, .. Payload]);
        var text = (message.Length + 2).ToString("X4") + message;
        var sum = 0;
        foreach (var c in text) sum += c;
        return Encoding.ASCII.GetBytes($"#{text}{(byte)sum:X2}!");
    }

    static bool IsHex(string s)
    {
        foreach (var c in s)
            if (!char.IsAsciiHexDigit(c)) return false;
        return true;
    }

    public static string CommandName(byte command) => command switch
    {
        0x00 => "READ", 0x01 => "READ_RESPONSE", 0x02 => "WRITE", 0x03 => "WRITE_RESPONSE",
        0x06 => "WRITE_TO_EEPROM", 0x07 => "WRITE_TO_EEPROM_RESPONSE", 0x0A => "VERSION_REQUEST",
        0x0B => "VERSION_RESPONSE", 0x0C => "GO_TO_BOOTLOADER", 0x0D => "GO_TO_BOOTLOADER_RESPONSE",
        0x14 => "WIFI_TX_REQUEST", 0x15 => "WIFI_TX_RESPONSE", 0x16 => "WIFI_RX",
        0x72 => "EEPROM_CLEAR", 0x73 => "EEPROM_CLEAR_RESPONSE", 0x74 => "RESET_TO_AUTO_BOOTLOADER",
        0x76 => "RESET_TO_MINI_BOOTLOADER", 0x78 => "APP_STRID_GET", 0x79 => "APP_STRID_GET_RESPONSE",
        _ => $"0x{command:X2}",
    };

    public override string ToString() =>
        $"{CommandName(Command)} db=0x{DbId:X4} prop=0x{Property:X2} payload=[{Convert.ToHexString(Payload)}]";
}
