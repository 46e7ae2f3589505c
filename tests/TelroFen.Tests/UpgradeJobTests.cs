/*
 * Runs firmware, package and Zigbee upgrades from an in-memory .fm8 bundle against simulators.
 * LoadBundle zips an uploader.ini with three byte payloads and installs the resulting loader on
 * the shared manager. It selects the update and clears every upgrade option so each test turns on
 * only what it checks. Upload builds the RC8 package, prepares it for the device, and runs its
 * steps with the monitor paused. The tests then check step order and states, the files the
 * simulator received, and the firmware version read back afterwards.
 */
using Bunit;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Extensions.DependencyInjection;
using Redbus.Interfaces;
using RoomControllerSimulator;
using RoomControllerUploader.Shared;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Loaders;

namespace TelroFen.Tests;

public class UpgradeJobTests
{
    internal const string Fm8Key = "FM8_CIPHER_KEY_PLACEHOLDER"; // the key UpgradeComponent opens bundles with

    /// <summary>
    /// Each payload uses a different multiplier and a different size, so files mixed up with each
    /// other fail the byte comparisons. The byte cast wraps values, for example 40 × 7 = 280
    /// becomes 24.
    /// </summary>
    internal static readonly byte[] Firmware = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
    internal static readonly byte[] Package = Enumerable.Range(0, 1500).Select(i => (byte)(i * 13 + 1)).ToArray();
    internal static readonly byte[] Vcm = Enumerable.Range(0, 700).Select(i => (byte)(i * 3 + 5)).ToArray();

    /// <summary>Opens an .fm8 (uploader.ini + firmware, package, VCM) as UpgradeComponent does and selects its update.</summary>
    internal static async Task<UploaderConfiguration> LoadBundle(string standbyScreen = "BMP16(240x320)")
    {
        // The firmware entry sits in an fw/ subfolder of the zip. The simulator is expected to
        // receive it under the bare name app_2.1.0.bin.
        var ini = "[Product_Lists]\nP1=Gamma\n[Gamma]\nV1=Gamma_2_1_0\n[Gamma_2_1_0]\nLabel=Gamma 2.1.0\nPlatform_Model_1=3,45\n" +
                  $"Firmware=fw/app_2.1.0.bin\nPackage=pkg_2.1.0.bin\nVCM=zb_2.0.0.ebl\nPackageDowngradeCheck=false\nStandbyScreen={standbyScreen}\n";
        var stream = new MemoryStream();
        using (var zip = new ZipOutputStream(stream) { IsStreamOwner = false, Password = Fm8Key })
            foreach (var (name, data) in new[] { ("uploader.ini", System.Text.Encoding.ASCII.GetBytes(ini)), ("fw/app_2.1.0.bin", Firmware), ("pkg_2.1.0.bin", Package), ("zb_2.0.0.ebl", Vcm) })
            {
                zip.PutNextEntry(new ZipEntry(name) { AESKeySize = 0 });
                zip.Write(data);
            }
        stream.Position = 0;
        // Value assumes the bundle opened. The loader stays installed on the shared manager after
        // the call returns.
        ProgramFixture.Manager.Loader = (await FM8Loader.Create(stream, Fm8Key)).Value;

        var configuration = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>();
        configuration.Upgrade.Update = "Gamma_2_1_0";
        // The configuration is a shared singleton, so every flag is reset here and earlier tests
        // cannot leave stray steps in the package.
        configuration.Upgrade.Firmware = configuration.Upgrade.Package = configuration.Upgrade.ZigbeeVCM = false;
        configuration.Upgrade.Fonts = configuration.Upgrade.Bootloader = configuration.Upgrade.Lua = false;
        configuration.StandbyImage.Type = StandbyImageOptionType.None;
        configuration.Lua.Type = LuaOptionType.None;
        return configuration;
    }

    /// <summary>Builds the package and runs its steps on the device, as UploadComponent and UploadDeviceComponent do.</summary>
    private static async Task<IList<PackageStep>> Upload(Simulator simulator, UploaderConfiguration configuration)
    {
        var device = await ProgramFixture.WaitForDevice(simulator.Port);
        var monitor = ProgramFixture.Services.GetRequiredService<SerialPortMonitor>();
        monitor.PauseMonitor();
        try
        {
            // Prepare receives the device before the steps are cloned, so the cloned steps reflect
            // the prepared package.
            var package = (await ProgramFixture.Manager.BuildRC8Package(configuration)).Clone();
            await package.Prepare(device);
            var steps = package.CloneSteps(CancellationToken.None);
            using var flow = ProgramFixture.Manager.CreateControlFlow(device);
            // The flow's result is ignored. Callers judge the run by each returned step's State.
            await flow.ProcessPackageSteps(steps);
            return steps;
        }
        finally
        {
            monitor.ResumeMonitor();
        }
    }

    [Fact]
    public async Task FirmwareAndPackageFromFm8ArriveAndTheNewVersionIsRead()
    {
        using var simulator = ProgramFixture.StartSimulator(62, o => o.Firmware = "G1.2.3-45-abc");
        var configuration = await LoadBundle();
        configuration.Upgrade.Firmware = configuration.Upgrade.Package = true;

        var steps = await Upload(simulator, configuration);

        Assert.Equal(
            [PackageStepType.BootBootloader, PackageStepType.Firmware, PackageStepType.Package, PackageStepType.PackageValidate, PackageStepType.BootApplication],
            steps.Select(s => s.Type));
        Assert.All(steps, s => Assert.Equal(PackageStepState.Completed, s.State));
        // The firmware goes under menu key '1' and the package under 'F', in that order.
        Assert.Equal([('1', "app_2.1.0.bin"), ('F', "pkg_2.1.0.bin")], simulator.ReceivedFiles.Select(f => (f.MenuKey, f.Name)));
        Assert.Equal(Firmware, File.ReadAllBytes(simulator.ReceivedFiles[0].Path));
        Assert.Equal(Package, File.ReadAllBytes(simulator.ReceivedFiles[1].Path));
        // The firmware starts as G1.2.3-45-abc and reads back as G2.1.0-45-abc. Only the version
        // part changes, to the bundle's 2.1.0.
        Assert.Equal("G2.1.0-45-abc", ProgramFixture.Manager.AllDeviceContexts.Single(d => d.Port == 62).Thermostat.Firmware);
    }

    [Fact]
    public async Task RejectedPackageAndMissingZigbeeFailTheirStepsAndTheRunGoesOn()
    {
        // The simulator rejects the package at validation and reports no Zigbee radio.
        using var simulator = ProgramFixture.StartSimulator(63, o => { o.PackageOk = false; o.Zigbee = "NONE"; });
        var configuration = await LoadBundle();
        configuration.Upgrade.Package = configuration.Upgrade.ZigbeeVCM = true;

        var steps = await Upload(simulator, configuration);

        // The failing steps end as CompletedWithError rather than stopping the run, so
        // BootApplication still completes.
        Assert.Equal(
            [(PackageStepType.BootBootloader, PackageStepState.Completed), (PackageStepType.Package, PackageStepState.Completed),
             (PackageStepType.PackageValidate, PackageStepState.CompletedWithError), (PackageStepType.VCM, PackageStepState.CompletedWithError),
             (PackageStepType.BootApplication, PackageStepState.Completed)],
            steps.Select(s => (s.Type, s.State)));
        // Only the package file arrives, so the VCM step fails without sending its file.
        Assert.Equal(["pkg_2.1.0.bin"], simulator.ReceivedFiles.Select(f => f.Name));
    }

    [Fact]
    public async Task ADevicePackageLeftWithNoStepsCompletesOnce()
    {
        using var simulator = ProgramFixture.StartSimulator(64);
        var device = await ProgramFixture.WaitForDevice(64);
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
        context.Render<UploadDeviceComponent>(p => p.Add(c => c.DeviceContext, device));
        var bus = ProgramFixture.Services.GetRequiredService<IEventBus>();
        var completed = 0;
        // The handler can run on another thread, so the count is incremented with Interlocked. It
        // counts only events for this device.
        var token = bus.Subscribe<ControlFlowStepCompleted>(e => { if (e.DeviceContext == device) Interlocked.Increment(ref completed); });
        try
        {
            // An empty Package has no steps. The device component must still report completion,
            // and only once.
            bus.Publish(ControlFlowCanStartUploadEvent.Create(new TelroFen.Lib.ControlFlows.Package.Package(), CancellationToken.None));
            // The fixed 2-second wait leaves time for any duplicate completion event to arrive
            // before counting.
            await Task.Delay(2000);
            Assert.Equal(1, completed);
        }
        finally
        {
            // The bus is shared by every test, so the subscription is removed even when the
            // assertion fails.
            bus.Unsubscribe(token);
        }
    }
}
