/*
 * Image helpers built on System.Drawing. FitKeepAspectRatio works out a size that fits a box,
 * ResizeImage scales to that size, PadImage centres an image on a filled canvas, and two wrappers
 * convert an image into the project's Micrium or bitmap formats. The resize and pad paths share
 * the same high-quality Graphics settings and copy the source DPI when it is known. Each returns a
 * new Bitmap that the caller must dispose.
 */
using TelroFen.Lib.Utils;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace TelroFen.Lib.Extensions;

public static class ImageExtension
{
    public static Size FitKeepAspectRatio(this Image image, int max_width, int max_height)
    {
        int new_width = image.Width;
        int new_height = image.Height;
        // The smaller of the two ratios keeps both sides inside the box. For example, 800x600 into
        // 400x400 gives min(0.5, 0.667) = 0.5, so the result is 400x300. A ratio above 1 scales a
        // small image up.
        float scale = System.Math.Min((float)max_width / (float)new_width, (float)max_height / (float)new_height);
        // Floor makes sure rounding never pushes a side past its maximum.
        new_width = (int)System.Math.Floor(new_width * scale);
        new_height = (int)System.Math.Floor(new_height * scale);
        return new Size
        {
            Width = new_width,
            Height = new_height
        };
    }

    public static Size FitKeepAspectRatio(this Image image, Size max_size)
       => image.FitKeepAspectRatio(max_size.Width, max_size.Height);

    public static Bitmap ResizeImage(this Image image, int width, int height)
    {
        if (width <= 0 || height <= 0) throw new System.ArgumentException("Width and height must be greater than 0");
        
        Rectangle destRect = new (0, 0, width, height);
        Bitmap destImage = new (width, height);
        // The DPI is copied only when it is positive, because libgdiplus reports 0, which
        // SetResolution rejects.
        if (image.HorizontalResolution > 0) destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution); // libgdiplus reports 0 dpi

        using (Graphics graphics = Graphics.FromImage(destImage))
        {
            // With SourceCopy, source pixels, alpha included, overwrite the destination instead of
            // blending with it.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using (ImageAttributes wrapMode = new())
            {
                // TileFlipXY mirrors the edge pixels when bicubic sampling reaches past the
                // border. Without it, a faint dark or transparent fringe appears along the edges.
                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                // The returned bitmap is created outside the using blocks, so only the Graphics
                // and ImageAttributes are disposed here.
                return destImage;
            }
        }

    }
    public static Bitmap ResizeImage(this Image image, Size new_size)
       => image.ResizeImage(new_size.Width, new_size.Height);

    public static Bitmap PadImage(this Image image, int width, int height, Color fill_color)
    {
        // The spare width and height are split in half to centre the image. For example, 100x50 on
        // 120x80 gives offsets 10 and 15.
        int xOffset = width - image.Width;
        int yOffset = height - image.Height;
        int xOffsetHalf = xOffset / 2;
        int yOffsetHalf = yOffset / 2;
        // When the image is larger than the canvas, the offset is clamped to 0 and the overflow is
        // cut off on the right and bottom.
        Rectangle destRect = new(System.Math.Max(0, xOffsetHalf),
            System.Math.Max(0, yOffsetHalf), image.Width, image.Height);
        Bitmap destImage = new(width, height);
        if (image.HorizontalResolution > 0) destImage.SetResolution(image.HorizontalResolution, image.VerticalResolution); // libgdiplus reports 0 dpi

        using (Graphics graphics = Graphics.FromImage(destImage))
        {
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
          
            using (ImageAttributes wrapMode = new())
            {
                wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                // The fill has to come before DrawImage. With SourceCopy, transparent source
                // pixels then replace the fill instead of showing it through.
                graphics.Clear(fill_color);
                graphics.DrawImage(image, destRect, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
                return destImage;
            }
        }
    }

    public static Bitmap PadImage(this Image image, Size new_size, Color fill_color)
       => image.PadImage(new_size.Width, new_size.Height, fill_color);

    public static MicriumImage ConvertToMicrium(this Image img, ColorsEncoding encoding)
    => MicriumImage.FromImage(img, encoding);

    public static BitmapImage ConvertToBitmap(this Image img, ColorsEncoding encoding)
    => BitmapImage.FromImage(img, encoding);
}
