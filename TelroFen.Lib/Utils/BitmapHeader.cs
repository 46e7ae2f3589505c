using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;

namespace TelroFen.Lib.Utils
{
    /// <summary>
    /// Only works if header size is multiple of four
    /// </summary>
    public struct BitmapHeader
    {
        /// <summary>
        /// Only 24-bit BGR is listed. BitCount is the value ToArray writes into the header.
        /// </summary>
        public static readonly Dictionary<ColorsEncoding, EncodingTypeInfo> EncodingTypeToInfo = new()
        {
            {ColorsEncoding.ENCODING_888, new EncodingTypeInfo{ Encoding = 0, BitCount = 24, MakePixel = ColorsEncoder.Bgr888Pixel} },
        };

        private static readonly byte[] _bmp_mark = [0x42, 0x4D]; // !! BMP only !! BM in hex [0x42 0x4D] and in decimals [66, 77]
        private static readonly byte[] _bmp_reserved = new byte[2] { 0, 0 };
        private static readonly uint _header1_size = 14; // Header size is 14, non-negotiable, so hard coded
        private static readonly  uint _header2_size = 40; // 40 for the current headers version
        private static readonly uint _resolution_pixel_per_meter = 3780; // 3780 is equivalent to 96 dpi

        public static readonly int _padding_size = 4;


        public struct EncodingTypeInfo
        {
            public byte Encoding;
            public byte BitCount;
            public Func<Color, byte[]> MakePixel;
        };

        public byte BitCount;
        public uint Height;
        public uint Width;

        /// <summary>
        /// Example: 10x3 pixels at 24 bits has 2 padding bytes per row, 6 in all.
        /// </summary>
        public uint NbPaddingByte()
        {
            return Height * NbRowPaddingByte();
        }

        /// <summary>
        /// Bytes that end each row so that every row starts on a four-byte boundary
        /// </summary>
        public uint NbRowPaddingByte()
        {
            // Example: Width 10 at 24 bits is 30 bytes, 30 % 4 = 2, so (4 - 2) % 4 = 2 padding
            // bytes. The outer % 4 turns 4 into 0 when rows are already aligned.
            return ((uint)_padding_size - Width * BitCount / 8 % (uint)_padding_size) % (uint)_padding_size;
        }

        public byte[] ToArray()
        {
            MemoryStream m = new();
            BinaryWriter w = new(m);

            // Pixel bytes without row padding. The file size below adds NbPaddingByte().
            uint bmp_img_size = Height * Width * BitCount / 8;
            // 14 + 40 = 54. Pixel data follows the two headers directly, with no palette.
            uint data_offset = _header1_size + _header2_size;
            uint bmp_file_size = bmp_img_size + data_offset + NbPaddingByte();

            w.Write(_bmp_mark);
            w.Write(bmp_file_size);
            w.Write(_bmp_reserved);
            w.Write(_bmp_reserved);
            w.Write(data_offset);

            w.Write(_header2_size); // Dib header
            w.Write(Width);
            // A positive height means bottom-up rows, which is why BitmapImage writes the last row
            // first.
            w.Write(Height);
            // Colour planes, always 1 in a BMP.
            w.Write((ushort)1);

            w.Write((ushort)BitCount);
            // Compression 0: uncompressed pixels.
            w.Write(0U);
            w.Write(bmp_img_size);
            w.Write(_resolution_pixel_per_meter);
            w.Write(_resolution_pixel_per_meter);
            // Colours used and important, where 0 means all.
            w.Write(0U);
            w.Write(0U);

            return m.ToArray();
        }
    }
}
