/*
 * Reads a whole Lua script stream into memory and rejects it if it exceeds 16 KiB.
 */
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.Loaders;

public class LuaFileLoader
{
    private const int FILE_SIZE_LIMIT = 1024 * 16;

    private LuaFileLoader(byte[] content)
    {
        Content = content;
    }

    public byte[] Content { get; }

    public static async Task<Result<LuaFileLoader, TelroFenException>> Create(Stream stream)
    {
        // The buffer is sized from stream.Length, so the stream must report its length.
        var bytes = new byte[stream.Length];

        // ReSharper disable once MustUseReturnValue
        await stream.ReadExactlyAsync(bytes);

        // The stream is closed and disposed here, so callers must not use it afterwards.
        stream.Close();
        await stream.DisposeAsync();

        // The size check runs after reading: a 20000-byte stream fails with limit 16384 and size
        // 20000.
        return bytes.Length > FILE_SIZE_LIMIT
            ? TelroFenExceptions.LuaFileExceedLimit(FILE_SIZE_LIMIT, bytes.Length)
            : new LuaFileLoader(bytes);
    }
}
