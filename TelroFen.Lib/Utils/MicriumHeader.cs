/*
 * Header for Micrium images, written by ToArray as an encoding byte, a bit-count byte, then height
 * and width as little-endian 32-bit values, ten bytes in all. The table maps ENCODING_565 to 16
 * bits and ENCODING_888 to 24 bits with their pixel functions; both use encoding byte 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Only works if header size is multiple of four
    /// </summary>
    public struct MicriumHeader
    {
        public static readonly Dictionary<ColorsEncoding, EncodingTypeInfo> EncodingTypeToInfo = new()
        {
            {ColorsEncoding.ENCODING_565, new EncodingTypeInfo{ Encoding = 0, BitCount = 16, MakePixel = ColorsEncoder.Bgr565Pixel} },
            {ColorsEncoding.ENCODING_888, new EncodingTypeInfo{ Encoding = 0, BitCount = 24, MakePixel = ColorsEncoder.Bgr888Pixel} },
        };

        public struct EncodingTypeInfo
        {
            public byte Encoding;
            public byte BitCount;
            public Func<Color, byte[]> MakePixel;
        };

        public byte Encoding;
        public byte BitCount;
        public uint Height;
        public uint Width;

        /// <summary>
        /// Height comes before width: a 2-wide, 3-high image at 24 bits gives 00 18 03 00 00 00 02
        /// 00 00 00.
        /// </summary>
        public byte[] ToArray()
        {
            MemoryStream m = new ();
            BinaryWriter w = new (m);

            w.Write(Encoding);
            w.Write(BitCount);
            w.Write(Height);
            w.Write(Width);

            return m.ToArray();
        }
    }
}
