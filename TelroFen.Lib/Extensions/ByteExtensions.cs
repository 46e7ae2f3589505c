/*
 * Byte-array helpers for encoding (hex, UTF-8, a base64 BMP data URI), slicing by positions
 * resolved through ToStartPosition, zero-padding to a length multiple, and converting 16-bit
 * values with SwapEndian applied around BitConverter.
 */
using System.Diagnostics.CodeAnalysis;

using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Extensions;

public static class ByteExtensions
{
    /// <summary>
    /// Prepended by ToBase64BMP so its output is a complete data URI.
    /// </summary>
    public const string BASE64_BMP_PREFIX = "data:image/bmp;base64,";

    public static string ToBase64BMP(this byte[] data)
    {
        return BASE64_BMP_PREFIX + Convert.ToBase64String(data);
    }

    public static byte[] ToArray(this byte data)
    {
        return [data];
    }

    [SuppressMessage("ReSharper", "RedundantNameQualifier")]
    public static string ToHex(this byte data)
    {
        // Wrapping the byte in a one-element array reuses the array overload, giving two hex
        // digits, e.g. "0A".
        return data.ToArray().ToHex();
    }

    public static string ToHex(this byte[] data)
    {
        return Convert.ToHexString(data);
    }

    public static byte[] Right(this byte[] b, int start)
    {
        var start_position = b.ToStartPosition(start);

        // The count runs from the resolved start to the end; a non-positive count returns an empty
        // array without calling BlockCopy.
        var count = b.Length - start_position;
        if (count <= 0)
        {
            return [];
        }

        var result = new byte[count];
        Buffer.BlockCopy(b, start_position, result, 0, count);

        return result;
    }

    public static byte[] Left(this byte[] b, int nb_elem)
    {
        // The position resolved for nb_elem is used as the byte count copied from index 0.
        var count = b.ToStartPosition(nb_elem);
        if (count <= 0)
        {
            return [];
        }

        var result = new byte[count];
        Buffer.BlockCopy(b, 0, result, 0, count);

        return result;
    }

    public static byte[] Slice(this byte[] b, int start, int end)
    {
        var start_position = b.ToStartPosition(start);
        var end_position = b.ToStartPosition(end);

        // Empty unless the resolved end lies past the resolved start.
        if (end_position <= start_position)
        {
            return [];
        }

        var count = end_position - start_position;
        var result = new byte[count];
        Buffer.BlockCopy(b, start_position, result, 0, count);

        return result;
    }

    public static byte[] Pad(this byte[] b, int nb_padding)
    {
        // Non-positive padding returns the same array instance, not a copy.
        if (nb_padding <= 0)
        {
            return b;
        }

        // Bytes past the original length keep the default zero.
        var result = new byte[b.Length + nb_padding];
        Buffer.BlockCopy(b, 0, result, 0, b.Length);
        return result;
    }

    public static byte[] PadModulo(this byte[] b, int modulo)
    {
        // Length 10, modulo 4: (4 - 2) % 4 = 2, giving 12; length 8 gives (4 - 0) % 4 = 0 and no
        // padding. A modulo of 0 throws DivideByZeroException.
        return b.Pad((modulo - b.Length % modulo) % modulo);
    }

    public static int GetInt16From2BytesArray(this IEnumerable<byte> bytes)
    {
        // BitConverter.ToInt16 reads the first two bytes in machine order before SwapEndian is
        // applied; fewer than two bytes throws.
        return BitConverter.ToInt16(bytes.ToArray()).SwapEndian();
    }

    public static int GetInt16From3BytesArraySkipFirst(this byte[] bytes)
    {
        // Ignores the leading byte and reads the next two.
        return bytes.Skip(1).GetInt16From2BytesArray();
    }

    public static byte[] Get2BytesArrayFromInt16(this short value)
    {
        // Swaps before GetBytes, mirroring GetInt16From2BytesArray.
        return BitConverter.GetBytes(value.SwapEndian());
    }

    public static string GetString(this byte[] bytes)
    {
        return System.Text.Encoding.UTF8.GetString(bytes);
    }
}
