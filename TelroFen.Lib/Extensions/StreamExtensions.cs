/*
 * Reads a stream from its current position to the end into a byte array held in memory.
 */
using System.IO;
using System.Threading.Tasks;

namespace TelroFen.Lib.Extensions;

public static class StreamExtensions
{
    public static async Task<byte[]> ReadToEnd(this Stream stream)
    {
        using var memoryStream = new MemoryStream();
        await stream.CopyToAsync(memoryStream);
        return memoryStream.ToArray();
    }
}
