/*
 * Numbers YModem blocks by keeping an int count and exposing its low byte for the header field.
 * YModemHeader.SetBlockNumber reads ByteCounter and then calls Increment, so one instance numbers
 * consecutive blocks.
 */
using TelroFen.Lib.Extensions;

namespace TelroFen.Lib.Communication.YModem;

public class BlockCounter
{

    private BlockCounter() { IntCounter = 0; }
    public BlockCounter(int counter) { IntCounter = counter; }

    /// <summary>
    /// Keeps the low 8 bits only, so IntCounter 257 yields ByteCounter 1.
    /// </summary>
    public byte ByteCounter => (byte)IntCounter;
    public int IntCounter { get; private set; }

    //        [0 1 2 ... 254 255] 256[0] 256
    // ByteCounter -------------- ---
    // IntCounter --------------------
    // it should never happend because there are never 250 packets of 1024 bytes transmitted
    public void Increment() => IntCounter++;

    public void Reset() => IntCounter = 0;

    public readonly static BlockCounter Empty = new();

    public override string ToString() => $"ByteCounter = {ByteCounter.ToHex()} IntCounter = {IntCounter}";
}
