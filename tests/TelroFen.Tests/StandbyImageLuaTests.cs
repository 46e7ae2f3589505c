/*
 * Checks that the RC8 package turns a user bitmap into the standby image the bundle's
 * StandbyScreen asks for and carries a custom Lua file along with it. Build loads a bundle with a
 * given screen format, switches the shared configuration to file-based image and Lua options,
 * builds the package, and resets those options afterwards. The test feeds a 4x4 red and blue
 * bitmap into three formats: a 16-bit raw format, a 24-bit BMP, and a 24-bit BMP whose rows need
 * padding. It reads the pixels back at known offsets. A separate test checks the size limit for
 * Lua files.
 */
using System.Drawing;
using System.Drawing.Imaging;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Loaders;

namespace TelroFen.Tests;

public class StandbyImageLuaTests
{
    /// <summary>The standby image file of the package built for the bundle's StandbyScreen, with the custom Lua file.</summary>
    private static async Task<(byte[] Image, IList<PackageStep> Steps)> Build(string standbyScreen, string bitmap, string lua)
    {
        // The configuration returned is the shared singleton, so the option types are put back to
        // None in finally for the tests that follow.
        var configuration = await UpgradeJobTests.LoadBundle(standbyScreen);
        configuration.StandbyImage.Type = StandbyImageOptionType.File;
        configuration.StandbyImage.Filename = bitmap;
        configuration.Lua.Type = LuaOptionType.File;
        configuration.Lua.Filename = lua;
        try
        {
            var package = await ProgramFixture.Manager.BuildRC8Package(configuration);
            return (File.ReadAllBytes(package.StandbyImageFile!), package.CloneSteps(CancellationToken.None));
        }
        finally
        {
            configuration.StandbyImage.Type = StandbyImageOptionType.None;
            configuration.Lua.Type = LuaOptionType.None;
        }
    }

    [Fact]
    public async Task BitmapIsPaddedAndEncodedAsTheBundleAsksAndLuaGoesWithIt()
    {
        // 4x4: two red columns, two blue; the screen is 8x4, so the image is centred between black bands of 2 columns.
        var bitmap = Path.Combine(Path.GetTempPath(), $"standby-{Guid.NewGuid()}.bmp");
        using (var image = new Bitmap(4, 4))
        {
            for (var x = 0; x < 4; x++)
                for (var y = 0; y < 4; y++)
                    image.SetPixel(x, y, x < 2 ? Color.Red : Color.Blue);
            image.Save(bitmap, ImageFormat.Bmp);
        }
        var lua = Path.Combine(Path.GetTempPath(), $"custom-{Guid.NewGuid()}.lua");
        File.WriteAllText(lua, "print('standby')\n");

        var (micrium, steps) = await Build("BMP16(8x4)", bitmap, lua);
        // Byte 0 is the encoding and byte 1 is 16 bits. Height 4 and width 8 follow as
        // little-endian 32-bit values, which makes a 10-byte header.
        Assert.Equal([0, 16, 4, 0, 0, 0, 8, 0, 0, 0], micrium[..10]); // encoding, bits, height, width
        // The length is 10 header bytes plus 8 × 4 pixels at 2 bytes each, which is 74 bytes.
        Assert.Equal(10 + 8 * 4 * 2, micrium.Length);
        ushort Rgb565(int x, int y) => BitConverter.ToUInt16(micrium, 10 + 2 * (y * 8 + x)); // rows top-down
        // Column 0 is in the left black band, so it reads 0. Column 2 is the image's first red
        // column, 0xF800 in RGB565. Column 5 is its last blue column, 0x001F. Column 7 is in the
        // right band, so it reads 0.
        Assert.Equal(((ushort)0, (ushort)0xF800, (ushort)0x001F, (ushort)0), (Rgb565(0, 0), Rgb565(2, 0), Rgb565(5, 3), Rgb565(7, 3)));
        Assert.Equal(
            [(PackageStepType.BootBootloader, null), (PackageStepType.StandbyImage, ".micirum"), (PackageStepType.Lua, ".lua"), (PackageStepType.BootApplication, null)],
            steps.Select(s => (s.Type, s.Filename == null ? null : Path.GetExtension(s.Filename))));
        // The Lua step points at the user's own file path.
        Assert.Equal(lua, steps[2].Filename);

        var (bmp, _) = await Build("BMP24(8x4)", bitmap, lua);
        Assert.Equal((byte)'B', bmp[0]);
        Assert.Equal((byte)'M', bmp[1]);
        // The file size is 150, which is the 54-byte header plus 8 × 4 × 3 = 96 pixel bytes.
        // Pixels start at offset 54, the DIB header is 40 bytes, and the image is 8 wide and 4
        // high.
        Assert.Equal([150, 54, 40, 8, 4], new[] { 2, 10, 14, 18, 22 }.Select(o => BitConverter.ToInt32(bmp, o))); // file size, offset, DIB, W, H
        Assert.Equal(24, BitConverter.ToInt16(bmp, 28));
        Assert.Equal(54 + 8 * 4 * 3, bmp.Length);
        byte[] Bgr(int x, int y) => bmp[(54 + 3 * ((3 - y) * 8 + x))..(57 + 3 * ((3 - y) * 8 + x))]; // rows bottom-up
        // Pixels are stored blue, green, red. Column 1 is band black, column 3 (the image's second
        // column) is red [0,0,255], and column 4 is blue [255,0,0].
        Assert.Equal([0, 0, 0], Bgr(1, 0));
        Assert.Equal([0, 0, 255], Bgr(3, 0));
        Assert.Equal([255, 0, 0], Bgr(4, 3));

        // 5 pixels of 3 bytes: each row is padded to 16 bytes, so every row starts on a four-byte boundary.
        var (odd, _) = await Build("BMP24(5x4)", bitmap, lua);
        // Five pixels of 3 bytes give 15 bytes, padded to 16. Four rows give 64 bytes after the
        // 54-byte header, 118 in all.
        Assert.Equal(54 + 16 * 4, odd.Length);
        // Every source row is identical, so each padded 16-byte row must equal the first, padding
        // included.
        Assert.All([1, 2, 3], row => Assert.Equal(odd[54..70], odd[(54 + 16 * row)..(70 + 16 * row)]));
    }

    [Fact]
    public async Task LuaFileOver16KbIsRefused()
    {
        // Exactly 16384 bytes is accepted and 16385 is refused, so the limit includes 16 KiB
        // itself.
        Assert.True((await LuaFileLoader.Create(new MemoryStream(new byte[16 * 1024]))).IsSuccess);
        Assert.True((await LuaFileLoader.Create(new MemoryStream(new byte[16 * 1024 + 1]))).IsFailure);
    }
}
