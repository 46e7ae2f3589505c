/*
 * Holds the three header bytes of a YModem block: the code and the block number followed by its
 * ones' complement. The number is written from a BlockCounter or parsed and checked from raw
 * bytes.
 */
using CSharpFunctionalExtensions;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.YModem;

public class YModemHeader
{

    public byte Code;
    public byte BlockNumber;
    public byte BlockNumberOnesComplement; // Block numbering always starts at 0

    public const int NB_BYTES = 3;

    public ASCII_Code CodeEnum { get => (ASCII_Code)Code; set=>Code = (byte)value; }
    
    public YModemHeader()
    {
        Code = 0;
        BlockNumber = 0;
        // 0xFF is the complement of block number 0, so a new header already passes
        // ValidateOnesComplement.
        BlockNumberOnesComplement = 0xFF;
    }

    /// <summary>
    /// Side effect: the counter is advanced after its current byte is copied.
    /// </summary>
    public void SetBlockNumber(BlockCounter blockCounter)
    {
        BlockNumber = blockCounter.ByteCounter;
        BlockNumberOnesComplement = (byte)~blockCounter.ByteCounter;
        blockCounter.Increment();
    }

    /// <summary>
    /// For example, block number 3 expects 0xFC.
    /// </summary>
    public bool ValidateOnesComplement() => BlockNumber == (byte)~BlockNumberOnesComplement;

    public byte[] ToArray() => [ Code, BlockNumber, BlockNumberOnesComplement ];

    public Result<ResultEmpty, TelroFenException> FromArray(byte[] data)
    {
        if (data == null || data.Length < NB_BYTES)
            return TelroFenExceptions.YModemBlockHeaderNoEnoughData();

        // Enum.IsDefined accepts any of the six ASCII_Code values, not only the block-start codes.
        if (!Enum.IsDefined(typeof(ASCII_Code), data[0]))
            return TelroFenExceptions.YModemBlockHeaderBadCode(data[0]);

        // Fields are assigned before the complement check, so a failed parse leaves them holding
        // the rejected bytes.
        Code = data[0];
        BlockNumber = data[1];
        BlockNumberOnesComplement = data[2];

        if (!ValidateOnesComplement())
            return TelroFenExceptions.YModemBlockHeaderInvalidOnesComplement(BlockNumber, BlockNumberOnesComplement);

        return ResultEmpty.Empty;
    }
}
