/*
 * Builds the real program's service container once and lets tests start simulated room controllers
 * and wait until the program has detected them. Before any test code runs, a module initializer
 * points a preferences environment variable at a temporary file named after the process. The app
 * is then created lazily on first use, and every test shares the same services and singletons.
 * Test parallelization is turned off for the assembly, so tests that change this shared state run
 * one at a time.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using RoomControllerSimulator;
using TelroFen.Lib.Devices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelroFen.Tests;

/// <summary>The services as the program joins them (MauiProgram.CreateMauiApp), and simulated room controllers.</summary>
public static class ProgramFixture
{
    /// <summary>
    /// A module initializer runs before any other code in this assembly, so the variable is set
    /// before the lazily built app can read it. The process id in the file name keeps concurrent
    /// test processes apart.
    /// </summary>
    [ModuleInitializer]
    internal static void IsolatePreferences()
        => Environment.SetEnvironmentVariable("ROOMCONTROLLER_PREFERENCES", Path.Combine(Path.GetTempPath(), $"rcu-tests-{Environment.ProcessId}.json"));

    /// <summary>
    /// The app is built once, on the first access of Value. Lazy&lt;T&gt; in its default mode is
    /// thread-safe, so concurrent first accesses still build a single app.
    /// </summary>
    private static readonly Lazy<MauiApp> _app = new(RoomControllerUploader.MauiProgram.CreateMauiApp);

    /// <summary>
    /// Every test resolves from this one provider, so singleton services carry state from one test
    /// into the next.
    /// </summary>
    public static IServiceProvider Services => _app.Value.Services;

    public static DeviceManager Manager => Services.GetRequiredService<DeviceManager>();

    /// <summary>Starts a simulator linked in the program's working directory.</summary>
    public static Simulator StartSimulator(int port, Action<SimulatorOptions>? configure = null)
    {
        // Touching Value forces the program to be built before the simulator starts, so the
        // detection side exists when the simulated port appears.
        _ = _app.Value;
        // The configure callback runs after these defaults are set, so callers can override any of
        // them, including Port and Dir.
        var options = new SimulatorOptions { Port = port, Dir = Environment.CurrentDirectory, Output = null, RebootGapMs = 500, PackageValidationMs = 500 };
        configure?.Invoke(options);
        return new Simulator(options).Start();
    }

    /// <summary>The device on that port once the program has detected it.</summary>
    public static async Task<DeviceContext> WaitForDevice(int port, int timeoutMs = 20000)
    {
        // The loop polls every 200 ms, which is about 100 checks with the default 20000 ms. The
        // final delay can overrun the timeout by up to 200 ms before the TimeoutException is
        // thrown.
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < timeoutMs)
        {
            var device = Manager.AllDeviceContexts.FirstOrDefault(d => d.Port == port);
            if (device != null) return device;
            await Task.Delay(200);
        }
        throw new TimeoutException($"COM{port} was not detected");
    }
}
