/*
 * Declares a single operation that returns a whole image as a byte array.
 */
namespace TelroFen.Lib.Utils;

public interface IFormatImage
{
    byte[] GetWholeImageData();
}
