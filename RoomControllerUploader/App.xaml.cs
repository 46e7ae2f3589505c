/*
 * Acts as the application root: it receives a serial-port monitor and a logger, opens on a
 * driver-check page that is given this app, and keeps a list of components that register and
 * unregister themselves. Dispose shuts down the monitor first, then disposes each registered
 * component in turn.
 */
using RoomControllerUploader.Code;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Extensions;
using ILogger = Serilog.ILogger;

namespace RoomControllerUploader;

public partial class App : Application, IDisposable
{
    private readonly SerialPortMonitor _serialPortMonitor;
    private readonly ILogger _logger;
    private readonly List<BaseComponent> _components = new();

    public App(SerialPortMonitor serialPortMonitor, ILogger logger)
    {
        _logger = logger;
        _serialPortMonitor = serialPortMonitor;
        _logger?.Error("App called, creating main page");
        MainPage = new DriverCheck(this);
        _logger?.Error("Main page created");
    }

    public void RegisterComponent(BaseComponent component)
    {
        _logger?.Error($"App Register component {component.GetType()}");
        _components.Add(component);
    }

    public void UnregisterComponent(BaseComponent component)
    {
        _logger?.Error($"App Unregister component {component.GetType()}");
        // Remove drops only the first matching entry, and a component removed here is no longer
        // disposed by the app.
        _components.Remove(component);
    }

    public void Dispose()
    {
        _serialPortMonitor?.Dispose();
        try
        {
            // The inner catch logs a component whose Dispose throws and moves on to the rest; the
            // outer catch covers the iteration itself, since List.ForEach throws if the list
            // changes during the loop.
            _components?.ForEach(component =>
            {
                try
                {
                    component.Dispose();
                }
                catch (Exception e)
                {
                    _logger?.LogException(e);
                }
            });
        }
        catch (Exception e)
        {
            _logger?.LogException(e);
        }
    }
}
