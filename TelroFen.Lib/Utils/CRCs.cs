/*
 * Two checksum routines behind interfaces that carry only the result type. CRC16_CCITT_XModem runs
 * a bitwise 16-bit CRC with polynomial 0x1021 and a zero start value, feeding bits most
 * significant first. CRC8_Sum adds all bytes modulo 256. Both are static, so callers use the
 * class, not the interfaces.
 */
using System.Collections.Generic;

namespace TelroFen.Lib.Utils
{
    public interface ICRC<CRCValue>
    {
    }

    public interface ICRC_16 : ICRC<ushort>
    {
    }

    public interface ICRC_8 : ICRC<byte>
    {
    }

    public class CRC16_CCITT_XModem : ICRC_16
    {
        protected const ushort INITIAL_VALUE = 0;
        protected const ushort POLYNOMINAL = 0b0001_0000_0010_0001;
        public static new ushort ComputeCrc(IEnumerable<byte> data)
        {
            // A sentinel bit at 0x100 marks the octet; each pass shifts it and crc left once and
            // moves the top data bit into crc's low bit, so the loop ends after exactly eight
            // passes, when the sentinel reaches bit 16.
            static ushort updateCrc(uint crcIn, byte e)
            {
                uint crc = crcIn;
                uint octet = (uint)(e | (0b1_0000_0000));

                do
                {
                    crc <<= 1;
                    octet <<= 1;

                    if ((octet & 0b1_0000_0000) != 0)
                    {
                        crc++;
                    }
                    if ((crc & 0b1_0000_0000_0000_0000) != 0)
                    {
                        // Bit 16 stays set after this XOR; the mask on return drops it.
                        crc ^= POLYNOMINAL;
                    }
                }
                while ((octet & 0b1_0000_0000_0000_0000) == 0);

                return (ushort)(crc & 0b1111_1111_1111_1111);
            }

            uint crc = INITIAL_VALUE;
            foreach (byte b in data)
            {
                crc = updateCrc(crc, b);
            }

            // Append two 0x00 bytes and do a final update
            crc = updateCrc(crc, 0b0000_0000);
            // The two zero bytes push the last sixteen message bits through the register, which
            // this shift-in form needs to give the usual checksum.
            crc = updateCrc(crc, 0b0000_0000);

            return (ushort)(crc & 0b1111_1111_1111_1111);
        }
    }

    public class CRC8_Sum : ICRC_8
    {
        protected const byte INITIAL_VALUE = 0;
        public static new byte ComputeCrc(IEnumerable<byte> data)
        {
            byte crc = INITIAL_VALUE;
            foreach (byte b in data)
            {
                // Overflow wraps: 200 + 100 leaves 44.
                crc += b;
            }

            return crc;
        }
    }
}
