/*
 * One YModem block as a header, a data payload and a CRC-16, serialised in that order. The header
 * code selects the required payload length through BlockSizeCode, and the CRC is computed over the
 * payload only.
 */
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.YModem;

public class YModemBlock
{

    public YModemHeader Header;
    public byte[] Data;       // generally 128 or 1024 bytes
    public ushort Crc;   // for checking data integrity
    
    public YModemBlock()
    {
        Header = new YModemHeader();
        Data = [];
        Crc = 0;
    }

    /// <summary>
    /// Wire layout is 3 header bytes, then the payload, then the CRC in BitConverter byte order,
    /// which YModemBlockHelper.FromArray reads back the same way.
    /// </summary>
    public byte[] ToArray() => Header.ToArray().Concat([Data, BitConverter.GetBytes(Crc)]);

    public const int NB_BYTES_CRC = 2;

    public static readonly Dictionary<ASCII_Code, YModemBlockSize> BlockSizeCode = new() {
        { ASCII_Code.ASCII_SOH, YModemBlockSize.SMALL_BLOCK_SIZE },
        { ASCII_Code.ASCII_STX, YModemBlockSize.BIG_BLOCK_SIZE }
    };

    /// <summary>
    /// 3 header bytes plus 2 CRC bytes gives 5.
    /// </summary>
    public static int HeaderFooterSize => YModemHeader.NB_BYTES+NB_BYTES_CRC;

    public YModemBlockSize RequiredDataSize => BlockSizeCode[Header.CodeEnum];
    /// <summary>
    /// For example, a 1024-byte payload size gives 1029 bytes in total.
    /// </summary>
    public int RequiredSize => HeaderFooterSize + (int)RequiredDataSize;

    /// <summary>
    /// Swaps the computed value's byte order before storing, so the bytes BitConverter writes in
    /// ToArray come out swapped relative to the raw CRC.
    /// </summary>
    public ushort DataCRC() => EndianUtil.SwapEndian(CRC16_CCITT_XModem.ComputeCrc(Data));
    public void ComputeCRC() => Crc = DataCRC();

    public bool ValidateCRC() => Crc == DataCRC();

}
