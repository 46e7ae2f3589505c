/*
 * Covers backing up device settings and restoring them to another simulated unit. A bundle carries
 * a JSON contract that lists points by model, platform, type and category group. The bundle's
 * loader is installed on the shared device manager, points are pulled from one simulator and
 * pushed to another, and the written bytes and the per-point error callbacks are checked. A second
 * test renders the restore component, publishes backups the device should refuse, and checks the
 * localized refusal message. It also confirms that no write request reached the simulator.
 */
using Bunit;
using CSharpFunctionalExtensions;
using Microsoft.Extensions.DependencyInjection;
using Redbus.Interfaces;
using RoomControllerUploader.Shared;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Utils;

namespace TelroFen.Tests;

public class SaveRestoreJobTests
{
    /// <summary>
    /// There are four points: three for model 45 and one, 0x2101, for model 46 only. G1 holds the
    /// setpoint, and G2 holds the display points of type ENUM8, UINT8 and BOOLEAN.
    /// </summary>
    private const string Contract = """
        {"contract_version": "v1", "oem": "TelroFen",
         "languages": [{"name": "English", "categories": [{"group": "G1", "name": "Setpoints"}, {"group": "G2", "name": "Display"}]}],
         "device": {"version": "1", "db_rev": "5", "db_points": [
           {"id": "0x2000", "model_numbers": ["45"], "platforms": ["3"], "name": {"English": "Setpoint"}, "type": "INT16", "category_groups": ["G1"]},
           {"id": "0x2100", "model_numbers": ["45"], "platforms": ["3"], "name": {"English": "Backlight"}, "type": "ENUM8", "category_groups": ["G2"]},
           {"id": "0x2101", "model_numbers": ["46"], "platforms": ["3"], "name": {"English": "Contrast"}, "type": "UINT8", "category_groups": ["G2"]},
           {"id": "0x2102", "model_numbers": ["45"], "platforms": ["3"], "name": {"English": "Humidity"}, "type": "BOOLEAN", "category_groups": ["G2"]}]}}
        """;

    [Fact]
    public async Task SaveThenRestoreCopiesTheDevicePointsOfTheTickedCategories()
    {
        // BackupRestoreContract names the zip entry holding the JSON below. Platform 3 with model
        // 45 ties this update to the model-45 points.
        const string ini = "[Product_Lists]\nP1=Gamma\n[Gamma]\nV1=Gamma_2_1_0\n[Gamma_2_1_0]\nLabel=Gamma 2.1.0\nPlatform_Model_1=3,45\nBackupRestoreContract=BackupContract_Gamma_v1.json\n";
        var loader = (await FM8Loader.Create(ProtocolTests.Fm8("uploader.ini", ini, "BackupContract_Gamma_v1.json", Contract), "secret")).Value;
        Assert.True((await loader.ExtractContract("Gamma_2_1_0")).IsSuccess);
        var configuration = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>();
        var protocol = ProgramFixture.Services.GetRequiredService<IVLB_Protocol>();
        configuration.BackupRestore.Categories = ["G1", "G2"];
        // The manager is a shared singleton, so the loader is cleared in finally to keep it from
        // leaking into other tests.
        ProgramFixture.Manager.Loader = loader;
        try
        {
            // Only 0x2000 and 0x2100 get values on each unit. The target starts at 180 and 0, so a
            // successful restore is visible as a change.
            using var source = ProgramFixture.StartSimulator(70, o => { o.AddPoint("0x2000=215"); o.AddPoint("0x2100=2"); });
            using var target = ProgramFixture.StartSimulator(71, o => { o.AddPoint("0x2000=180"); o.AddPoint("0x2100=0"); });

            var backup = await (await ProgramFixture.WaitForDevice(70)).PullThermostatContract(configuration, protocol);
            Assert.Equal(("v1", "45", "5"), (backup.ContractVersion, backup.Device.Model, backup.Device.DbRev));
            // Point 0x2101 is absent because it belongs to model 46. Point 0x2102 is listed but
            // has no value on the source, so it comes back null.
            Assert.Equal([("0x2000", "215"), ("0x2100", "2"), ("0x2102", null)], backup.Device.DbPoints.Select(p => (p.Id, p.Value)));

            var failed = new List<string>();
            await (await ProgramFixture.WaitForDevice(71)).PushThermostatContract(configuration, protocol, backup, error: (_, point, _, _) => failed.Add(point.Id));
            // The value 215 reads back as the two bytes 0 and 215, high byte first.
            Assert.Equal([0, 215], target.ReadPoint(0x2000));
            Assert.Equal([0, 2], target.ReadPoint(0x2100));
            Assert.Equal(["0x2102", "0x2102"], failed); // a BOOLEAN point is not written: reported, then retried once

            // A write the unit refuses once is made on the retry pass: the restore ends as a success.
            configuration.BackupRestore.Categories = ["G1"];
            // With only G1 ticked, the BOOLEAN point in G2 drops out of the restore. The one
            // failure left is the single write the simulator is told to refuse.
            target.Options.BusyWrites = 1;
            Result? end = null;
            await (await ProgramFixture.WaitForDevice(71)).PushThermostatContract(configuration, protocol, backup, end: (_, result) => { end = result; return Task.CompletedTask; });
            Assert.True(end!.Value.IsSuccess);
        }
        finally
        {
            ProgramFixture.Manager.Loader = null;
        }
    }

    [Fact]
    public async Task RestoreRefusesABackupOfAnotherModelOrDbRevision()
    {
        using var simulator = ProgramFixture.StartSimulator(72);
        var device = await ProgramFixture.WaitForDevice(72);
        using var context = new BunitContext();
        // In loose mode, JS interop calls return default values without setup. The fallback
        // provider lets the component resolve the program's real services.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
        var restore = context.Render<RestoreComponent>(p => p.Add(c => c.DeviceContext, device));
        var localizer = ProgramFixture.Services.GetRequiredService<ILocalizer>();

        // A backup for model 46 is expected to be refused as coming from another model, and one
        // with db revision 6 as coming from a future version.
        foreach (var (model, dbRev, message) in new[] { ("46", "5", "IDS_CANT_USE_BACKUP_FROM_DIFFERENT_MODEL"), ("45", "6", "IDS_CANT_USE_BACKUP_FROM_FUTURE_VERSION") })
        {
            var backup = new UploaderContractSaveRestore
            {
                ApiVersion = 1,
                Device = new() { Model = model, DbRev = dbRev, DbPoints = [new() { Id = "0x2000", Type = DbPointType.INT16, Value = "215", CategoryGroups = ["G1"], Platforms = ["3"], ModelNumbers = [model] }] }
            };
            ProgramFixture.Services.GetRequiredService<IEventBus>().Publish(RestoreCanStartEvent.Create(backup, CancellationToken.None));
            // The component reacts to the bus event asynchronously, so the assertion is retried
            // for up to 10 seconds until the markup shows the message.
            restore.WaitForAssertion(() => Assert.Contains(localizer.GetString(message).Value, restore.Markup), TimeSpan.FromSeconds(10));
        }
        // No WRITE request at all proves the refusals happen before anything is sent to the unit.
        Assert.DoesNotContain(simulator.Requests, r => r.Contains("WRITE"));
    }
}
