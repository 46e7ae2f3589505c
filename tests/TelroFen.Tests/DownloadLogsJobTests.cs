/*
 * Checks that downloading a device's log over the serial link reproduces the device's log file
 * byte for byte. A simulator on port 73 serves a 200-line log. A longer stale download with the
 * same target name sits in the output folder beforehand. The download-logs package is built from
 * the shared configuration, its logs step is pointed at that name, and the steps run through a
 * control flow while the port monitor is paused.
 */
using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.ControlFlows.Package;

namespace TelroFen.Tests;

public class DownloadLogsJobTests
{
    [Fact]
    public async Task DownloadedLogEqualsTheDeviceLog()
    {
        var folder = Directory.CreateTempSubdirectory("rcu-logs-").FullName;
        var log = Path.Combine(folder, "device.log");
        // Each line is about 45 characters, so the whole log is roughly 9 KB. That is far shorter
        // than the 50000-byte stale file written below.
        File.WriteAllText(log, string.Concat(Enumerable.Range(0, 200).Select(i => $"2026-01-01 10:{i % 60:00}:00 event {i}: setpoint {200 + i % 9} dC\n")));
        using var simulator = ProgramFixture.StartSimulator(73, o => o.LogFile = log);
        var device = await ProgramFixture.WaitForDevice(73);
        var configuration = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>();
        // The configuration is a shared service, so setting this folder changes it for every later
        // user of the same provider.
        configuration.DownloadLog.LastDirectory = folder;
        // The stale file is longer than the new log. If the download only overwrote the file
        // without truncating it, the trailing 'x' bytes would remain and the final byte comparison
        // would fail.
        File.WriteAllText(Path.Combine(folder, "COM73-2026-01-01T10-00-00.log"), new string('x', 50000)); // a longer earlier download is replaced
        var monitor = ProgramFixture.Services.GetRequiredService<SerialPortMonitor>();
        // The monitor is resumed in the finally block even when an assertion throws, so the shared
        // monitor is never left paused for later tests.
        monitor.PauseMonitor();
        try
        {
            var steps = (await ProgramFixture.Manager.BuildDownloadLogsPackage(configuration)).CloneSteps(CancellationToken.None);
            // The name passed here contains colons, but the assertion below reads the dashed name.
            // The test therefore expects the step to turn ':' into '-' when it builds the path.
            steps.Single(s => s.Type == PackageStepType.Logs).CombineFilenameWithFolder("COM73-2026-01-01T10:00:00.log");
            using var flow = ProgramFixture.Manager.CreateControlFlow(device);

            Assert.True((await flow.ProcessPackageSteps(steps)).IsSuccess);
            Assert.Equal([PackageStepType.BootBootloader, PackageStepType.Logs, PackageStepType.BootApplication], steps.Select(s => s.Type));
            Assert.All(steps, s => Assert.Equal(PackageStepState.Completed, s.State));
            // Equality of the full byte arrays proves both the content and the length, which means
            // the stale tail was removed.
            Assert.Equal(File.ReadAllBytes(log), File.ReadAllBytes(Path.Combine(folder, "COM73-2026-01-01T10-00-00.log")));
        }
        finally
        {
            monitor.ResumeMonitor();
        }
    }
}
