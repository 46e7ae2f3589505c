using System.Text;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RoomControllerUploader.Pages;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.LG;

namespace TelroFen.Tests;

public class ConfiguratorJobTests
{
    /// <summary>
    /// A LATS site file with one device per tuple. Every other field is fixed, and the first test
    /// reads some of them back from the simulator: ESP_Slow 10, ESP_Power 50, and the floor, room,
    /// location and accessories text.
    /// </summary>
    private static string Site(params (string Id, string Idu, string Cc)[] devices) => "{\"SiteName\":\"Site\",\"Devices\":[" + string.Join(",", devices.Select(d =>
        $"{{\"DeviceId\":\"{d.Id}\",\"DeviceModel\":\"PREMTB100\",\"Programmed\":\"N\",\"FloorNumber\":\"1\",\"RoomNumber\":\"101\",\"Location\":\"North\",\"IDUModel\":\"{d.Idu}\"," +
        $"\"CentralControlAddress\":\"{d.Cc}\",\"Accessories\":[\"Pump\"],\"ESP_Slow\":\"10\",\"ESP_Low\":\"20\",\"ESP_Medium\":\"30\",\"ESP_High\":\"40\",\"ESP_Power\":\"50\"}}")) + "]}";

    /// <summary>
    /// One INT16 point 0x2000 in group G1, for platform 32 and model 2, so it applies only to a
    /// simulator started with those values and to the G1 category. The setpoint argument is the
    /// value a unit should end up holding.
    /// </summary>
    private static string Fmb(int setpoint) => "{\"api_version\":1,\"device\":{\"db_rev\":\"5\",\"model\":\"2\",\"db_points\":[{\"id\":\"0x2000\",\"type\":\"INT16\",\"value\":\"" + setpoint +
        "\",\"category_groups\":[\"G1\"],\"platforms\":[\"32\"],\"model_numbers\":[\"2\"],\"name\":{\"English\":\"Setpoint\"}}]},\"languages\":[]}";

    /// <summary>
    /// A new folder named with a GUID on every call, so tests never share files. It is not deleted
    /// afterwards.
    /// </summary>
    private static string TempFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public async Task ConfiguratorBuildsTheMtcAndProgramsAConnectedDevice()
    {
        var dir = TempFolder();
        File.WriteAllText(Path.Combine(dir, "lats.json"), Site(("LG01", "IDU-A", "1A")));
        File.WriteAllText(Path.Combine(dir, "a.fmb"), Fmb(240));
        var configuration = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>();
        // G1 is the only category ticked, which is the group of the .fmb point. An empty LastFile
        // makes the page start with no MTC loaded.
        configuration.BackupRestore.Categories = ["G1"];
        configuration.Mtc.LastFile = string.Empty;
        // Platform 32 and model 2 match the .fmb point, so its setpoint applies to this unit.
        using var simulator = ProgramFixture.StartSimulator(90, o => { o.Platform = 32; o.Model = 2; });
        await ProgramFixture.WaitForDevice(90);
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
        var console = Console.In;
        // Each file dialog reads one line from standard input. The order must match the dialogs
        // the clicks open: the LATS file, then the .fmb, then where to save the MTC. Console.In
        // belongs to the whole process, so it is restored in finally.
        Console.SetIn(new StringReader($"{dir}/lats.json\n{dir}/a.fmb\n{dir}/site.mtc\n"));
        try
        {
            var page = context.Render<Configurator>();
            var lats = page.FindComponent<LATSComponent>();
            lats.Find("span[name=platform]").Click();
            lats.Find(".list-group .input-group").Click();
            lats.Find("button.save").Click();
            lats.WaitForAssertion(() => Assert.Contains("site.mtc", lats.Markup), TimeSpan.FromSeconds(10));

            var programmer = page.FindComponent<LATSProgrammerComponent>();
            programmer.Find("input[name=model-filter]").Change(true);
            programmer.WaitForAssertion(() => Assert.Contains("COM90", programmer.Markup), TimeSpan.FromSeconds(10));
            programmer.Find("button.save").Click();
            // The device counts as programmed only once "Reprogram" shows and no spinner is left.
            programmer.WaitForAssertion(() => { Assert.Contains("Reprogram", programmer.Markup); Assert.DoesNotContain("spinner", programmer.Markup); }, TimeSpan.FromSeconds(30));

            // Reopened, the page loads the MTC again and shows the device as programmed.
            var reopened = context.Render<Configurator>().FindComponent<LATSProgrammerComponent>();
            reopened.WaitForElement("input[name=model-filter]", TimeSpan.FromSeconds(10)).Change(true);
            reopened.WaitForAssertion(() => Assert.Contains("Reprogram", reopened.Markup), TimeSpan.FromSeconds(10));
        }
        finally
        {
            Console.SetIn(console);
        }

        Assert.Equal(new byte[] { 0, 240 }, simulator.ReadPoint(0x2000));
        Assert.Equal(new byte[] { 0, 1 }, simulator.ReadPoint(0x2200));
        Assert.Equal(new byte[] { 0, 10 }, simulator.ReadPoint(0x2201));
        // The text lines are joined with "\n" and follow the device fields in the order Site
        // writes them.
        Assert.Equal("Floor Number: 1\nRoom Number: 101\nLocation: North\nIDU Model: IDU-A\nAccessories: Pump", Encoding.UTF8.GetString(simulator.ReadPoint(0xB20A)!));
        Assert.Equal(new byte[] { 0, 50 }, simulator.ReadPoint(0x2206));
        // The point is checked once more to show the value was written exactly once.
        Assert.Single(simulator.Requests, r => r.Contains("db=0x2206"));
    }

    [Fact]
    public async Task MtcSavedLoadedAndSavedAgainKeepsItsMapAndProgrammedDevices()
    {
        var dir = TempFolder();
        File.WriteAllText(Path.Combine(dir, "lats.json"), Site(("LG01", "IDU-A", "12"), ("LG02", "IDU-B", "13")));
        File.WriteAllText(Path.Combine(dir, "a.fmb"), Fmb(240));
        File.WriteAllText(Path.Combine(dir, "b.fmb"), Fmb(225));
        File.WriteAllText(Path.Combine(dir, "c.fmb"), Fmb(260));
        var site = Path.Combine(dir, "site.mtc");
        var loader = new MtcLoader("MTC_LOADER_KEY_PLACEHOLDER");
        // Maps each IDU model to the .fmb file that Save takes into the MTC.
        var mtc = new Mtc { LATS = LATSFileLoader.Load(Path.Combine(dir, "lats.json")), IDUModelToCRCMapping = new() { ["IDU-A"] = Path.Combine(dir, "a.fmb"), ["IDU-B"] = Path.Combine(dir, "b.fmb") } };
        Assert.True(loader.Save(mtc, site).IsSuccess);

        var loaded = (await loader.Load(site)).Value;
        Assert.Equal("225", (await loader.GetUploaderContractFromIduModel(loaded, "IDU-B")).Value.Device.DbPoints[0].Value);

        // Saved again in place with IDU-A remapped: IDU-B's .fmb now comes from the MTC itself.
        File.Delete(Path.Combine(dir, "b.fmb"));
        loaded.IDUModelToCRCMapping["IDU-A"] = Path.Combine(dir, "c.fmb");
        Assert.True(loader.Save(loaded, site).IsSuccess);
        loaded.LATS.Devices.First().Programmed = "Y";
        Assert.True(loader.UpdateLATS(loaded.LATS, site).IsSuccess);

        var again = (await loader.Load(site)).Value;
        Assert.Equal("260", (await loader.GetUploaderContractFromIduModel(again, "IDU-A")).Value.Device.DbPoints[0].Value);
        Assert.Equal("225", (await loader.GetUploaderContractFromIduModel(again, "IDU-B")).Value.Device.DbPoints[0].Value);
        Assert.Equal(["Y", "N"], again.LATS.Devices.Select(d => d.Programmed));
        // An IDU model with no mapping gives a failure.
        Assert.True((await loader.GetUploaderContractFromIduModel(again, "IDU-X")).IsFailure);

        // An unreadable .fmb in the MTC is reported as a failure.
        File.WriteAllText(Path.Combine(dir, "bad.fmb"), "not a backup");
        var bad = new Mtc { LATS = again.LATS, IDUModelToCRCMapping = new() { ["IDU-A"] = Path.Combine(dir, "bad.fmb"), ["IDU-B"] = Path.Combine(dir, "c.fmb") } };
        // This points back at lats.json, which the last part deletes so that a later Save fails.
        bad.LATS.FilePath = Path.Combine(dir, "lats.json");
        Assert.True(loader.Save(bad, Path.Combine(dir, "bad.mtc")).IsSuccess);
        // The save succeeds with an unreadable .fmb. The failure shows only when the contract is
        // asked for.
        Assert.True((await loader.GetUploaderContractFromIduModel(bad, "IDU-A")).IsFailure);

        // A save that fails leaves the MTC on the file it was loaded from.
        File.Delete(Path.Combine(dir, "lats.json"));
        var unsaved = new Mtc { LATS = bad.LATS, IDUModelToCRCMapping = bad.IDUModelToCRCMapping };
        Assert.True(loader.Save(unsaved, Path.Combine(dir, "other.mtc")).IsFailure);
        Assert.True(string.IsNullOrEmpty(unsaved.LoadedMTCMapPath));
    }
}
