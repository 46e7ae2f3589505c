/*
 * Builds and parses YModem blocks. Outgoing payloads are zero-padded to a block size by PadData,
 * then MakeBlock stamps the header with the next counter value and computes the CRC. File-start
 * blocks carry a NUL-terminated name and a NUL-terminated decimal size, which ExtractFileStart
 * reverses. FromArray scans a receive buffer for a block start, parses one complete block and
 * removes its bytes from the buffer.
 */
using System.Text;
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.YModem;
public static class YModemBlockHelper
{

    public static byte[] PadData(byte[] data, int enforceSize = 0)
    {
        // A positive enforceSize wins. Otherwise a payload longer than the small size gets the big
        // size; for example, 200 bytes is padded to the big size with zeros.
        var size = enforceSize > 0 ? enforceSize : data.Length > (int)YModemBlockSize.SMALL_BLOCK_SIZE ? (int)YModemBlockSize.BIG_BLOCK_SIZE : (int)YModemBlockSize.SMALL_BLOCK_SIZE;

        if (data.Length > size)
            throw TelroFenExceptions.Generic($"Too much data for a single block of {size}: {data.Length}", null); 

        if (data.Length == size)
            return data;

        var tmpData = new byte[size];
        Array.Clear(tmpData);
        data.CopyTo(tmpData, 0);

        return tmpData;
    }

    /// <summary>
    /// The header code follows the padded length, and SetBlockNumber advances blockCounter, so
    /// calling this repeatedly with one counter numbers blocks in sequence.
    /// </summary>
    public static YModemBlock MakeBlock(byte[] data, BlockCounter blockCounter)
    {

        var dataPad = PadData(data);

        var block = new YModemBlock {
            Header = new YModemHeader{ CodeEnum = dataPad.Length <= (int)YModemBlockSize.SMALL_BLOCK_SIZE ? ASCII_Code.ASCII_SOH : ASCII_Code.ASCII_STX },
            Data = dataPad
        };
        block.Header.SetBlockNumber(blockCounter);
        block.ComputeCRC();

        return block;
    }

    /// <summary>
    /// Payload is the UTF-8 name, NUL, the ASCII decimal length and NUL. FileInfo.Length throws if
    /// the file does not exist.
    /// </summary>
    public static YModemBlock FileStartBlock(string filePath, BlockCounter blockNumber)
    {
        var fileInfo = new FileInfo(filePath);

        return MakeBlock(Encoding.UTF8
            .GetBytes(fileInfo.Name)
            .Concat((byte)0x00)
            .Concat(Encoding.ASCII.GetBytes(fileInfo.Length.ToString()))
            .Concat((byte)0x00)
            , blockNumber
        );
    }

    /// <summary>
    /// Uses its own counter at 0, so the caller's counter is not advanced; the three zeros are
    /// padded to a small block.
    /// </summary>
    public static YModemBlock EndBatchFileStartBlock() => MakeBlock(new byte[] { 0x00, 0x00, 0x00 }, new BlockCounter(0));

    /// <summary>
    /// Reads the name up to the first NUL and the size text up to the next NUL. A size that does
    /// not fit an int fails TryParse and is reported as non-numerical, and zero or negative sizes
    /// are rejected.
    /// </summary>
    public static Result<Tuple<string, int>, TelroFenException> ExtractFileStart(byte[] data)
    {

        var index0x00 = Array.IndexOf(data, (byte)0x00);

        if (index0x00 <= -1)
            return TelroFenExceptions.Generic("No file name null termination character");

        var fileName = Encoding.UTF8.GetString(data.Left(index0x00));

        if (string.IsNullOrWhiteSpace(fileName))
            return TelroFenExceptions.Generic("No file name provided");

        var index0x00Size = index0x00 + 1;
        var index0x00Tmp = Array.IndexOf(data, (byte)0x00, index0x00Size);

        if (index0x00Tmp == -1)
            return TelroFenExceptions.Generic("No file size null termination character");
        
        if (!int.TryParse(Encoding.UTF8.GetString(data.Slice(index0x00Size, index0x00Tmp)), out var fileSize))
            return TelroFenExceptions.Generic("File size is not numerical");

        if (fileSize <= 0)
            return TelroFenExceptions.Generic("File size is invalid");

        return new Tuple<string, int>(fileName, fileSize);
    }


    /// <summary>
    /// Only the first three bytes are inspected; any padding after them is not checked.
    /// </summary>
    public static Result<ResultEmpty, TelroFenException> ValidateBatchEndingFileStart(byte[] data)
    {

        if (data.Length < 3)
            return TelroFenExceptions.Generic("Invalid batch ending file start block length");

        if (data[0] != 0x00)
            return TelroFenExceptions.Generic("Invalid batch ending file start block empty filename awaited");

        if (data[1] != 0x00 || data[2] != 0x00)
            return TelroFenExceptions.Generic("Invalid batch ending file start block empty file size awaited");

        return ResultEmpty.Empty;
    }

    /// <summary>
    /// Each chunk of block_size bytes becomes one block, and a short last chunk is padded by
    /// PadData's rule. ToArray evaluates immediately, so the counter advances once per block at
    /// call time and not again on later enumeration.
    /// </summary>
    public static IEnumerable<YModemBlock> SplitData(byte[] data, BlockCounter blockCounter, YModemBlockSize block_size = YModemBlockSize.BIG_BLOCK_SIZE) =>
        data.Split((int)block_size).Select(dataBlock => MakeBlock(dataBlock.ToArray(), blockCounter)).ToArray();

    /// <summary>
    /// A null success means no complete block is available yet, and data is left unchanged so more
    /// bytes can be appended.
    /// </summary>
    public static Result<YModemBlock?, TelroFenException> FromArray(ref byte[] data)
    {

        // Picks the earliest position where any block-start code byte appears; bytes before it are
        // kept in the buffer.
        var startIndex = -1;
        foreach (var code in YModemBlock.BlockSizeCode.Keys)
        {
            var index = Array.IndexOf(data, (byte)code);

            if (index < 0)
                continue;

            if (startIndex >= 0 && index >= startIndex)
                continue;
           
            startIndex = index;
        }

        if (startIndex < 0)
            return (YModemBlock?)null;

        var slice = data.Skip(startIndex).ToArray();
        
        if (slice.Length < YModemBlock.HeaderFooterSize)
            return (YModemBlock?)null;

        var block = new YModemBlock();
    
        // On a header failure the error is returned and data is not modified.
        var resultParseHeader = block.Header.FromArray(slice);
        if (resultParseHeader.IsFailure)
            return resultParseHeader.Error;

        // The header code fixes the required length, so a partial block waits for more bytes.
        if (slice.Length < block.RequiredSize)
            return (YModemBlock?)null;

        slice = slice.Left(block.RequiredSize);
        block.Data = slice.Right(YModemHeader.NB_BYTES).Left((int)block.RequiredDataSize);
        // The CRC is not checked here, so callers use ValidateCRC on the result.
        block.Crc = BitConverter.ToUInt16(slice.Right(-YModemBlock.NB_BYTES_CRC));

        // Removes exactly the block's bytes, joining what preceded startIndex with whatever
        // follows the block.
        data = data.Left(startIndex).Concat([data.Right(block.RequiredSize+startIndex)]);
    
        return block;
    }

}
