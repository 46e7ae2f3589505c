/*
 * Converts a System.Drawing image into Micrium image bytes. FromImage fills a MicriumHeader from
 * the image size and the chosen encoding's table entry, then encodes every pixel with that entry's
 * function, top row first and left to right, with no row padding. GetWholeImageData puts the
 * ten-byte header in front of the pixel data. A null image or an encoding missing from the table
 * yields null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Utils
{
    public class MicriumImage : IFormatImage
    {
        public MicriumHeader image_header;
        public byte[] image_data;

        public MicriumImage()
        {
            image_header = new();
            image_data = Array.Empty<byte>();
        }

        public static MicriumImage FromImage(Image img, ColorsEncoding encoding)
        {
            if (img is null || !MicriumHeader.EncodingTypeToInfo.ContainsKey(encoding))
            {
                return null;
            }

            // An Image that is not a Bitmap is copied into one so that GetPixel can be used.
            Bitmap bmp = img is Bitmap source ? source : new Bitmap(img);
            MicriumImage micriumImage = new MicriumImage();
            micriumImage.image_header.Width = (uint)img.Width;
            micriumImage.image_header.Height = (uint)img.Height;

            micriumImage.image_header.Encoding = MicriumHeader.EncodingTypeToInfo[encoding].Encoding;
            micriumImage.image_header.BitCount = MicriumHeader.EncodingTypeToInfo[encoding].BitCount;

            Func<Color, byte[]> PixelMaker = MicriumHeader.EncodingTypeToInfo[encoding].MakePixel;

            // The list holds one small array per pixel, so its capacity is the pixel count, not
            // the byte count.
            List<byte[]> bitmap_data = new(img.Width * img.Height) { Capacity = (img.Width * img.Height) };
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    bitmap_data.Add(PixelMaker(bmp.GetPixel(x, y)));
                }
            }

            // Flattening gives width × height × bytes per pixel: a 2×2 image at 565 becomes 8
            // bytes.
            micriumImage.image_data = bitmap_data.SelectMany(b => b).ToArray();
            return micriumImage;
        }

        public byte[] GetWholeImageData()
        {
            return image_header.ToArray().Concat(image_data);
        }
    }
}
