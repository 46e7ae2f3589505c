/*
 * Wraps one thermostat on one COM port. The constructor builds a private event bus, a serial link
 * whose VLB_Who publishes on that bus, and a YModem transfer over that link. Create then probes
 * the device before handing the context out. Thermostat holds the latest configuration from Reinit
 * or UpdateThermostatInfos, and ThermostatStatus comes from the command processor that VLB_Who
 * currently reports. Loader data is read through the owning DeviceManager on every access, and
 * Dispose releases only the serial link.
 */
using CSharpFunctionalExtensions;
using Redbus;
using Redbus.Interfaces;
using Serilog;
using TelroFen.Lib.Communication.Protocols.VLB;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Comm;
using TelroFen.Lib.Communication.YModem;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Loaders.FM8.Models;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Devices;

/// <summary>
///     One connected thermostat: its own event bus, serial port, YModem transfer and the last known configuration.
/// </summary>
public class DeviceContext : IDisposable
{
    private readonly DeviceManager _manager;

    private DeviceContext(DeviceManager manager, DeviceId id, ILogger logger, IVLB_Protocol protocol)
    {
        _manager = manager;
        Id = id;
        // The bus is created first because the VLB_Who below and the YModem transfer both take it.
        DeviceContextEventBus = new EventBus();
        SerialPortComm = new SerialPortComm(id.Port, logger, manager.WifiHelper, protocol, new VLB_Who(DeviceContextEventBus, logger));
        YModemFileTransfer = new YModemFileTransfer(DeviceContextEventBus, SerialPortComm);
    }

    public DeviceId Id { get; }
    public IEventBus DeviceContextEventBus { get; }
    public SerialPortComm SerialPortComm { get; }
    public YModemFileTransfer YModemFileTransfer { get; }
    public ThermostatConfiguration Thermostat { get; private set; } = new();
    public DeviceContextWifiOptions Wifi { get; } = new();
    public bool Selected { get; set; }
    /// <summary>
    /// Read from the serial link, not from Id.
    /// </summary>
    public int Port => SerialPortComm.Port;

    public PortStatus ThermostatStatus => SerialPortComm.Who.CurrentCommandProcessor switch
    {
        CommandProcessor.CMD_PROCESSOR_APP_USB_LOCKED => PortStatus.UsbDisabled,
        CommandProcessor.CMD_PROCESSOR_UNKNOWN => PortStatus.NotConnected,
        _ => PortStatus.Ready
    };

    /// <summary>
    /// Both loader properties are null while the manager has no loader.
    /// </summary>
    public UploaderContract? UploaderContract => _manager.Loader?.Contract;
    public string? UploaderContractName => _manager.Loader?.ContractName;

    public static async Task<Result<DeviceContext, TelroFenException>> Create(DeviceManager manager, DeviceId id, ILogger logger, IVLB_Protocol protocol)
    {
        var context = new DeviceContext(manager, id, logger, protocol);
        var result = await context.Reinit();
        // A failed probe still returns the context when the device reports USB disabled. Any other
        // failure disposes the context, freeing its serial port, and returns the error instead.
        if (result.IsFailure && context.ThermostatStatus != PortStatus.UsbDisabled)
        {
            logger.Error($"[{id}] device not usable: {result.Error.Message}");
            context.Dispose();
            return result.Error;
        }
        return context;
    }

    public async Task<Result<ResultEmpty, TelroFenException>> Reinit()
    {
        // On failure, Thermostat keeps its previous value.
        var result = await SerialPortComm.DetectWhoIsTalkingAndGetThermostatInfo();
        if (result.IsFailure)
        {
            return result.Error;
        }
        Thermostat = result.Value;
        return ResultEmpty.Empty;
    }

    /// <summary>
    ///     Bootloader probes only know the platform and the bootloader version: keep what the application told before.
    /// </summary>
    public void UpdateThermostatInfos(ThermostatConfiguration configuration)
    {
        // Without firmware, only Platform and AutobootloaderVersion are copied onto the kept
        // configuration. With firmware, the new configuration replaces the old one but keeps the
        // previous AutobootloaderVersion. Both branches build copies through with, so the argument
        // is left unchanged.
        Thermostat = configuration.Firmware == null
            ? Thermostat with { Platform = configuration.Platform, AutobootloaderVersion = configuration.AutobootloaderVersion }
            : configuration with { AutobootloaderVersion = Thermostat.AutobootloaderVersion };
    }

    public void Dispose()
    {
        SerialPortComm.Dispose();
        GC.SuppressFinalize(this);
    }
}
