/*
 * Converts a System.Drawing image into BMP file bytes. FromImage copies the size into a
 * BitmapHeader, takes the bit count and pixel function from that header's encoding table, and
 * encodes pixels row by row starting with the bottom row, closing each row with zero padding.
 * GetWholeImageData then puts the header's serialized bytes in front of that pixel data. A null
 * image or an encoding missing from the table yields null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Utils
{
    public class BitmapImage : IFormatImage
    {
        public BitmapHeader image_header;
        public byte[] image_data;

        public BitmapImage()
        {
            image_header = new();
            image_data = [];
        }

        /// <summary>
        /// Only encodings listed in BitmapHeader.EncodingTypeToInfo are accepted; here that table
        /// holds just ENCODING_888.
        /// </summary>
        public static BitmapImage FromImage(Image img, ColorsEncoding encoding)
        {
            if (img is null || !BitmapHeader.EncodingTypeToInfo.ContainsKey(encoding))
            {
                return null;
            }

            // An image that is already a Bitmap is read directly; any other Image is first copied
            // into a new Bitmap so that GetPixel can be used.
            Bitmap bmp = img is Bitmap source ? source : new Bitmap(img);
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.image_header.Width = (uint)img.Width;
            bitmapImage.image_header.Height = (uint)img.Height;

            bitmapImage.image_header.BitCount = BitmapHeader.EncodingTypeToInfo[encoding].BitCount;

            Func<Color, byte[]> PixelMaker = BitmapHeader.EncodingTypeToInfo[encoding].MakePixel;

            // Nested for loop, invert H and V since coordinate origin is bottom left instead of top left
            List<byte[]> bitmap_data = new(img.Width * img.Height) { Capacity = (img.Width * img.Height) };
            // BMP rows are stored from the bottom of the picture upwards, so y counts down from
            // the last row.
            for (int y = img.Height - 1; y >= 0; y--)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    bitmap_data.Add(PixelMaker(bmp.GetPixel(x, y)));
                }
                // Zero bytes that align each row to four bytes: width 3 at 24 bits gives 9 bytes,
                // so (4 - 9 % 4) % 4 = 3 are added; width 4 gives 12 bytes and none.
                bitmap_data.Add(new byte[bitmapImage.image_header.NbRowPaddingByte()]);
            }

            bitmapImage.image_data = bitmap_data.SelectMany(b => b).ToArray();

            bitmapImage.image_data = bitmapImage.image_data.PadModulo(BitmapHeader._padding_size);

            return bitmapImage;
        }

        public byte[] GetWholeImageData()
        {
            // The header from ToArray is 54 bytes (14 for the file part, 40 for the DIB part),
            // which matches the data offset written inside it.
            return image_header.ToArray().Concat(image_data);
        }

    }
}
