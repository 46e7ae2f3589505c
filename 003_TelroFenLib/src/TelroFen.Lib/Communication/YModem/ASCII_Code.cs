namespace TelroFen.Lib.Communication.YModem;

public enum ASCII_Code : byte
{
    ASCII_SOH = 0x01,
    ASCII_STX = 0x02,
    ASCII_EOT = 0x04,
    ASCII_ACK = 0x06,
    ASCII_NAK = 0x15,
    ASCII_CAN = 0x18
}
