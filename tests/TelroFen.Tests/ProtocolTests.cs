/*
 * Exercises the wire formats and the bundle reader on their own, without any device. A VLB frame
 * is encoded, extracted back, and then corrupted in two ways. The checks cover the error event
 * each corruption raises and how much of the buffer is consumed. A YModem block is built, parsed
 * back, and damaged to show the CRC check failing. Encrypted .fm8 zip bundles are assembled in
 * memory by Fm8, and their uploader.ini is read back through FM8Loader.
 */
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Redbus;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.YModem;
using TelroFen.Lib.Events;
using TelroFen.Lib.Loaders;

namespace TelroFen.Tests;

public class ProtocolTests
{
    [Fact]
    public void VlbFrameRoundTripsAndBadChecksumIsReported()
    {
        // Errors arrive as events on the bus rather than as return values, so they are collected
        // in a list and inspected later.
        var bus = new EventBus();
        var errors = new List<VLB_ErrorEvent>();
        bus.Subscribe<VLB_ErrorEvent>(errors.Add);
        var protocol = new VLB_Protocol(bus);

        var frame = VLB_Commands.GetPointRequest(0, VLB_DB_ID.VLB_DB_ID_MODEL).Encode(protocol);
        Assert.Equal((byte)'#', frame[0]);
        Assert.Equal((byte)'!', frame[^1]);

        var data = frame.ToArray();
        // ExtractMessage takes the buffer by ref and removes what it consumes. An empty buffer
        // afterwards means exactly one frame was read, with nothing left over.
        var message = protocol.ExtractMessage(ref data);
        Assert.NotNull(message);
        Assert.Empty(data);
        Assert.Equal(VLB_DB_ID.VLB_DB_ID_MODEL, message.ToVLB_MessageReadRequest().DataBaseIdEnum);

        var corrupted = frame.ToArray();
        // This byte is toggled between '0' and '1', so it always differs from its original value
        // whichever of the two it held.
        corrupted[^2] = corrupted[^2] == (byte)'0' ? (byte)'1' : (byte)'0';
        // Exactly one error event is expected here, so the bad checksum must raise a single event
        // and return null.
        Assert.Null(protocol.ExtractMessage(ref corrupted));
        Assert.Equal(VLB_ErrorCode.VLB_ERROR_INVALID_CHECKSUM, Assert.Single(errors).Code);

        // A checksum whose last character is not hex is refused and skipped, like any unparsable frame.
        var unparsable = frame.ToArray();
        unparsable[^2] = (byte)'G';
        Assert.Null(protocol.ExtractMessage(ref unparsable));
        Assert.Empty(unparsable);
        // Two errors now exist, so the newest one is read with ^1.
        Assert.Equal(VLB_ErrorCode.VLB_ERROR_CMD_UNPARSABLE, errors[^1].Code);
    }

    [Fact]
    public void YModemBlockParsesBackAndDetectsBadCrc()
    {
        // The payload holds 1024 bytes whose values run 0 to 255 four times over.
        var payload = Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray();
        var bytes = YModemBlockHelper.MakeBlock(payload, new BlockCounter(1)).ToArray();

        var input = bytes.ToArray();
        // FromArray consumes the block from the ref buffer. Value! assumes the parse succeeded.
        var parsed = YModemBlockHelper.FromArray(ref input).Value!;
        Assert.Equal(payload, parsed.Data);
        Assert.True(parsed.ValidateCRC());
        Assert.Empty(input);

        // Every bit of one byte is inverted in the same array that is parsed next. The block still
        // parses, but its CRC no longer matches.
        bytes[10] ^= 0xFF;
        var damaged = YModemBlockHelper.FromArray(ref bytes).Value!;
        Assert.False(damaged.ValidateCRC());
    }

    [Fact]
    public async Task Fm8IniListsUpdatesAndRefusesMissingProductList()
    {
        // The product list names Gamma, Gamma names one version, and that version's section maps
        // platform 12, model 3 to its files. StandbyScreen=BMP24(320x240) is expected to be read
        // as depth 24, width 320 and height 240.
        const string ini = "[Product_Lists]\nP1=Gamma\n[Gamma]\nV1=Gamma 2.1.0\n[Gamma 2.1.0]\nLabel=Gamma 2.1.0\nPlatform_Model_1=12,3\nFirmware=fw_2.1.0.bin\nPackage=pkg_1.2.3.bin\nPackageDowngradeCheck=true\nStandbyScreen=BMP24(320x240)\n";
        var loader = (await FM8Loader.Create(Fm8("uploader.ini", ini), "secret")).Value;

        var update = Assert.Single(loader.Ini!.GetUpdatesForPlatformAndModel(12, 3));
        Assert.Equal("fw_2.1.0.bin", update.Firmware);
        Assert.Equal(new Version(2, 1, 0), update.FirmwareVersion);
        Assert.True(update.PackageDowngradeCheck);
        Assert.Equal((24, 320, 240), (update.ScreenImageDetails.Depth, update.ScreenImageDetails.Width, update.ScreenImageDetails.Height));
        // Model 4 on the same platform gets no update, so both the platform and the model have to
        // match.
        Assert.Empty(loader.Ini.GetUpdatesForPlatformAndModel(12, 4));
        Assert.True(loader.Ini.GetVersionList("Sigma").IsFailure);

        // A bundle without a [Product_Lists] section is refused when it is created, not later when
        // it is queried.
        var missing = await FM8Loader.Create(Fm8("uploader.ini", "[Gamma]\nV1=Gamma 2.1.0\n"), "secret");
        Assert.True(missing.IsFailure);
    }

    /// <summary>
    /// Arguments come as name and content pairs, in order: even indexes are entry names and odd
    /// indexes are their texts.
    /// </summary>
    internal static MemoryStream Fm8(params string[] nameAndContent)
    {
        var stream = new MemoryStream();
        // IsStreamOwner = false keeps the MemoryStream open when the zip stream is disposed.
        // AESKeySize = 0 with a password makes SharpZipLib use classic zip encryption instead of
        // AES.
        using (var zip = new ZipOutputStream(stream) { IsStreamOwner = false, Password = "secret" })
        {
            for (var i = 0; i < nameAndContent.Length; i += 2)
            {
                zip.PutNextEntry(new ZipEntry(nameAndContent[i]) { AESKeySize = 0 });
                zip.Write(Encoding.ASCII.GetBytes(nameAndContent[i + 1]));
            }
        }
        // The position is rewound only after the using block has closed the zip, which writes its
        // central directory. Readers therefore start at the beginning of a complete archive.
        stream.Position = 0;
        return stream;
    }
}
