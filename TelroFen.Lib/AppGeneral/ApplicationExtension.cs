using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Serilog;
using Serilog.Events;

using TelroFen.Lib.Communication.Protocols.CoAP;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Communication.SerialPort.Platform;
using TelroFen.Lib.Communication.Wifi;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Utils;
using TelroFen.Lib.Communication.SerialPort;

using Redbus;
using Redbus.Interfaces;

namespace TelroFen.Lib.AppGeneral;

/// <summary>
/// Provides methods for configuring the application's logger and services.
/// </summary>
public static class ApplicationExtension
{
    /// <summary>
    /// Stores the current logger instance.
    /// </summary>
    static ILogger _currentLogger;

    /// <summary>
    /// Returns the current logger instance, or creates a new one if it doesn't exist.
    /// </summary>
    /// <param name="configuration">The configuration object for configuring the logger.</param>
    public static ILogger GetLogger(this IConfiguration configuration)
    {
        // The first call wins. Later calls reuse that logger and ignore their configuration
        // argument.
        _currentLogger ??= new LoggerConfiguration().ReadFrom
                                                    .Configuration(configuration)
                                                    .CreateLogger();

        // Written on every call, not only when the logger is created.
        _currentLogger.Error("Logger created");

        return _currentLogger;
    }

    /// <summary>
    /// Registers services, including custom components and the logger, to the dependency injection container.
    /// </summary>
    /// <param name="services">The service collection to which services are added.</param>
    /// <param name="configuration">The configuration object for configuring the logger.</param>
    public static IServiceCollection RegisterServices(this IServiceCollection services, IConfiguration configuration)
        => services.AddSingleton<ILogger>(
        _ => GetLogger(configuration))
                   .AddSingleton<UploaderConfiguration>()
                   .AddSingleton<IEventBus, EventBus>()
                   .AddSingleton<DeviceManager>()
                   .AddSingleton<SerialPortMonitor>()
                   .AddSingleton<ISleepService>(
        _ => new SleepService(1 * 1000))
                   .AddSingleton<ISerialPortHardware, SerialPortHardware>()
                   .AddSingleton<ISerialPortHardwarePlatform, SerialPortHardwareWindows>()
                   .AddSingleton<IVLB_Protocol, VLB_Protocol>()
                   .AddSingleton<CoAP_Pdu>()
                   .AddSingleton<WifiHelper>();
}
