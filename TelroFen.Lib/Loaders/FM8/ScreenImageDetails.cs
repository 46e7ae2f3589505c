/*
 * Screen image format, bit depth and pixel size for standby images.
 */
namespace TelroFen.Lib.Loaders.FM8;

public record ScreenImageDetails
{
	public string Format { get; set; }

	public int Depth { get; set; }

	public int Width { get; set; }

	public int Height { get; set; }
}
