/*
 * YModem block sizes, whose values are the byte counts 128 and 1024.
 */
namespace TelroFen.Lib.Communication.YModem;

public enum YModemBlockSize
{
    SMALL_BLOCK_SIZE = 128,
    BIG_BLOCK_SIZE = 1024
}
