// Stand-in for a physical room controller plugged into USB: runs one simulated unit until Ctrl+C.
namespace RoomControllerSimulator;

static class Program
{
    public static int Main(string[] args)
    {
        SimulatorOptions options;
        try
        {
            if (args is ["--help" or "-h"]) { Console.WriteLine(SimulatorOptions.Usage); return 0; }
            options = SimulatorOptions.Parse(args);
        }
        catch (ArgumentException e)
        {
            Console.Error.WriteLine(e.Message);
            Console.Error.WriteLine(SimulatorOptions.Usage);
            return 2;
        }

        using var simulator = new Simulator(options).Start();
        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
        if (simulator.WifiState is { } wifi) Console.WriteLine("Wi-Fi module state: " + wifi);
        return 0;
    }
}
