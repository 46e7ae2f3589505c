/*
 * Checks the localizer in French and Spanish, the history panel's severity filters and its clear
 * button, and the limit on simultaneous file transfers. The history test renders the component,
 * publishes one event of each severity on the bus, and reads back the severities shown. It also
 * checks that a filter change is stored in preferences. The transfer test boots two simulators
 * into the bootloader one after another, then runs both log downloads at once with the transfer
 * limit set to 1. It records when each transfer's step events start and stop and shows that the
 * two intervals do not overlap.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Storage;
using Redbus.Interfaces;
using RoomControllerUploader.Pages;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events;
using TelroFen.Lib.Utils;

namespace TelroFen.Tests;

public class SettingsHistoryTests
{
    [Fact]
    public void LocalizerSpeaksFrenchAndSpanish()
    {
        var localizer = ProgramFixture.Services.GetRequiredService<ILocalizer>();
        // CurrentUICulture is process state shared with other tests, so the original value is
        // restored in finally.
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture("fr");
            // The second argument is the localized "ON" text, which is inserted into the formatted
            // sentence in the same language.
            Assert.Equal("Un seul transfert de fichier à la fois (mode sûr) : Activé", localizer.GetString("NB_SIMULTANEOUS_FILE", localizer.GetString("ON")).Value);
            CultureInfo.CurrentUICulture = CultureInfo.CreateSpecificCulture("es");
            Assert.Equal("Una sola transferencia de archivos a la vez (modo seguro): Activado", localizer.GetString("NB_SIMULTANEOUS_FILE", localizer.GetString("ON")).Value);
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }

    [Fact]
    public async Task HistoryFiltersHideSeveritiesAndClearEmptiesIt()
    {
        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
        var bus = context.Services.GetRequiredService<IEventBus>();
        var history = context.Render<HistoryComponent>();
        string[] Shown() => history.FindAll(".severity").Select(s => s.TextContent.Trim()).ToArray();

        // Publishing inside InvokeAsync runs the component's handlers on the renderer's
        // dispatcher.
        await history.InvokeAsync(() =>
        {
            foreach (var severity in new[] { HistoryEvenSeverity.Info, HistoryEvenSeverity.Warning, HistoryEvenSeverity.Error })
                bus.Publish(new HistoryEvent(severity, "LOG_TEST", "en", 1, DateTime.Now, severity.ToString()));
        });
        Assert.Equal(["[Info]", "[Warning]", "[Error]"], Shown());

        history.Find("#filter-warning").Change(false);
        Assert.Equal(["[Info]", "[Error]"], Shown());
        // The filter state is stored as the text "False" under the key history_filter_warning.
        Assert.Equal("False", Preferences.Default.Get("history_filter_warning", ""));

        // The warning filter is turned back on before clearing, so the empty list shows that clear
        // removed every entry and not that a filter hid them.
        history.Find("#filter-warning").Change(true);
        history.Find("button.clear").Click();
        Assert.Empty(Shown());
    }

    [Fact]
    public async Task SafeUploadsTransferOneFileAtATime()
    {
        var monitor = ProgramFixture.Services.GetRequiredService<SerialPortMonitor>();
        using var first = ProgramFixture.StartSimulator(53);
        using var second = ProgramFixture.StartSimulator(54);
        var devices = new[] { await ProgramFixture.WaitForDevice(53, 60000), await ProgramFixture.WaitForDevice(54, 60000) };
        // Prepare(null) builds the steps without a device. Each device gets its own clone: index 0
        // boots the bootloader, 1 downloads the log, and 2 boots the application.
        var package = new Package { DownloadLogFolder = Directory.CreateTempSubdirectory("rcu-ls-").FullName };
        await package.Prepare(null);
        var steps = devices.Select(d => package.CloneSteps(default)).ToArray(); // to bootloader, logs, to application
        var transfers = new ConcurrentDictionary<int, (DateTime Start, DateTime End)>();

        // The old limit is saved and restored in finally because it is a static value shared by
        // every flow.
        var limit = ControlFlow.MaxSimultanousFileTransfer;
        monitor.PauseMonitor();
        ControlFlow.MaxSimultanousFileTransfer = 1;
        try
        {
            // Booting happens one device at a time, so only the log transfers below run
            // concurrently.
            for (var i = 0; i < devices.Length; i++)
            {
                steps[i][1].CombineFilenameWithFolder($"COM{devices[i].Port}.log");
                await ProgramFixture.Manager.CreateControlFlow(devices[i]).ProcessPackageSteps([steps[i][0]]);
            }

            await Task.WhenAll(devices.Select((device, i) => ProgramFixture.Manager.CreateControlFlow(device, actionControlFlowPackageStep: e =>
            {
                // The first step event for a port records its start with End at MaxValue. Every
                // later event keeps that start and moves End to now, so End becomes the time of
                // the last event. A port with a single event keeps MaxValue, and the overlap check
                // then fails.
                transfers.AddOrUpdate(device.Port, _ => (DateTime.Now, DateTime.MaxValue), (_, t) => (t.Start, DateTime.Now));
                return Task.CompletedTask;
            }).ProcessPackageSteps([steps[i][1]])));

            Assert.All(steps, s => Assert.Equal(PackageStepState.Completed, s[1].State));
            Assert.All(steps, s => Assert.True(File.Exists(s[1].Filename)));
            // The transfer that started later has to start at or after the end of the one that
            // started first. Any overlap means two files were moving at once.
            var (earlier, later) = (transfers.Values.MinBy(t => t.Start), transfers.Values.MaxBy(t => t.Start));
            Assert.True(later.Start >= earlier.End, "the second log transfer started while the first was running");

            for (var i = 0; i < devices.Length; i++)
                await ProgramFixture.Manager.CreateControlFlow(devices[i]).ProcessPackageSteps([steps[i][2]]);
        }
        finally
        {
            ControlFlow.MaxSimultanousFileTransfer = limit;
            monitor.ResumeMonitor();
        }
    }
}
