/*
 * YModem control bytes used to frame and acknowledge transfers, plus helpers that turn a code into
 * one byte or a one-element array for concatenation.
 */
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Communication.YModem;

public enum ASCII_Code : byte {

    #pragma warning disable CA1069
    ASCII_SOH = 0x01,
    ASCII_STX = 0x02,
    ASCII_EOT = 0x04,
    ASCII_ACK = 0x06,
    ASCII_NAK = 0x15,
    ASCII_CAN = 0x18
    #pragma warning restore CA1069

}

public static class ASCII_CodeExtension
{
    public static byte ToByte(this ASCII_Code code) => (byte)code;
    public static byte[] ToArray(this ASCII_Code code) => code.ToByte().ToArray();
}
