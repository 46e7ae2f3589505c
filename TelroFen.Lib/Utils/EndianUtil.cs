/*
 * Reverses byte order in 16- and 32-bit values; signed overloads cast to unsigned, swap and cast
 * back, so the sign bit moves like any other bit.
 */
namespace TelroFen.Lib.Utils
{
    public static class EndianUtil
    {
        public static int SwapEndian(int value)
        {
            return (int)SwapEndian((uint)value);
        }
        public static uint SwapEndian(uint value)
        {
            // Each mask isolates one byte and the shift moves it to the mirror position:
            // 0x12345678 becomes 0x78563412.
            return ((value & 0b1111_1111) << 24)
                    | ((value & 0b1111_1111_0000_0000) << 8)
                    | ((value & 0b1111_1111_0000_0000_0000_0000) >> 8)
                    | ((value & 0b1111_1111_0000_0000_0000_0000_0000_0000) >> 24)
            ;
        }

        public static short SwapEndian(this short value)
        {
            return (short)SwapEndian((ushort)value);
        }

        public static ushort SwapEndian(ushort value)
        {
            // 0x1234 becomes 0x3412.
            return (ushort)(((value & 0xff) << 8) | ((value >> 8) & 0xff));
        }
    }
}
