/*
 * Keeps one DeviceContext per serial port and builds upload packages from the uploader
 * configuration. The constructor subscribes to SerialPortEvent on the global bus and then starts
 * the port monitor. Each event is handled under _portLock: contexts for vanished ports are
 * removed, contexts for new ports are created or reinitialised, duplicate-port and missing-port
 * checks run, and DevicesChanged is published. _deviceIdLock separately guards id lookups and map
 * writes. BuildRC8Package combines the configuration with the Loader's ini entry to produce a
 * Package of extracted files and a converted standby image.
 */
using System.Collections.Concurrent;
using CSharpFunctionalExtensions;
using System.Drawing;
using Microsoft.Extensions.Localization;
using Redbus.Interfaces;
using Serilog;
using TelroFen.Lib.Communication.Protocols.VLB.Interfaces;
using TelroFen.Lib.Communication.SerialPort.Monitor;
using TelroFen.Lib.Communication.Wifi;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.ControlFlows;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Enums;
using TelroFen.Lib.Events;
using TelroFen.Lib.Exceptions;
using TelroFen.Lib.Extensions;
using TelroFen.Lib.Loaders;
using TelroFen.Lib.Loaders.FM8;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Devices;

public class DeviceManager : IDisposable
{
    /// <summary>
    /// Tokens for the global-bus subscriptions; Clear unsubscribes and empties them.
    /// </summary>
    private readonly List<Redbus.SubscriptionToken> _subscribed;
    private readonly IEventBus _globalEventBus;
    private readonly ILogger _logger;
    private readonly IVLB_Protocol _protocol;
    private readonly SerialPortMonitor _monitor;

    /// <summary>
    /// Keyed by DeviceId, whose Port is how devices are found by port number; concurrency level 1,
    /// initial capacity 10.
    /// </summary>
    private readonly ConcurrentDictionary<DeviceId, DeviceContext> _deviceContexts = new(1, 10);
    /// <summary>
    /// Serialises whole port-event handling against Clear, so a rescan and a teardown cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _portLock = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Guards lookups in ToDeviceId, the insert in AddPort and the removal in RemoveDevice;
    /// SemaphoreSlim is not reentrant, so none of these may call another while holding it.
    /// </summary>
    private readonly SemaphoreSlim _deviceIdLock = new SemaphoreSlim(1, 1);

    public DeviceManager(
        IEventBus globalEventBus,
        ILogger logger,
        IVLB_Protocol protocol,
        WifiHelper wifiHelper,
        SerialPortMonitor monitor
    )
    {
        _globalEventBus = globalEventBus;
        _logger = logger;
        _protocol = protocol;
        WifiHelper = wifiHelper;
        _monitor = monitor;
        // Subscribing before Monitor() starts lets events raised once monitoring begins reach
        // OnSerialPortEvent.
        _subscribed = new List<Redbus.SubscriptionToken>
        {
            globalEventBus.SubscribeAsync<SerialPortEvent>(OnSerialPortEvent)
        };
        _logger.Error("DeviceManager constructor, start monitoring [START]");
        _monitor.Monitor();
        _logger.Error("DeviceManager constructor, start monitoring [DONE]");
    }

    public WifiHelper WifiHelper { get; }

    /// <summary>
    /// Taking _portLock first waits for any port event in progress to finish before subscriptions
    /// and contexts are torn down.
    /// </summary>
    public void Clear()
    {
        try
        {
            _portLock.Wait();
            _subscribed.ForEach(t => _globalEventBus.Unsubscribe(t));
            _subscribed.Clear();

            _deviceContexts.ForEach(c => c.Value.Dispose());
            _deviceContexts.Clear();
        }
        finally
        {
            _portLock.Release();
        }
    }

    private async Task OnSerialPortEvent(SerialPortEvent e)
    {
        try
        {
            await _portLock.WaitAsync();
            _logger.Debug("Ports detected: " + string.Join(", ", e.Ports));

            //adding and removing some devices
            var added = new List<DeviceId>();
            var removed = new List<DeviceId>();
            // Removals are handled before additions start. ToDeviceId gives null for a port with
            // no context, RemoveDevice then fails, and that failure is only logged.
            await e.PortsRemoved.ForEach(async p =>
            {
                var devicesRemovedResult = await RemoveDevice(ToDeviceId(p));
                if (devicesRemovedResult.IsSuccess)
                {
                    _logger.Debug($"Port removed: {p}");
                    removed.Add(devicesRemovedResult.Value);
                }
                else
                {
                    _logger.Debug($"Port not removed: {p}");
                }
            });
            // Additions run concurrently, so the shared added list is only written under a lock.
            await Parallel.ForEachAsync(e.PortsAdded, async (p, token) =>
            {
                var devicesAddedResult = await AddPort(p);
                if (devicesAddedResult.IsSuccess)
                {
                    _logger.Debug($"Port added: {p}");
                    lock (added)
                    {
                        added.Add(devicesAddedResult.Value);
                    }
                }
                else
                {
                    _logger.Debug($"Port not added: {p}");
                }
            });

            _logger.Debug("Ports removed: " + string.Join(", ", removed));
            _logger.Debug("Ports added: " + string.Join(", ", added));

            //some sanity checks here
            // 1) port duplications
            var ports = _deviceContexts.Keys.Select(k => k.Port).ToArray();
            // For each port value held by more than one context, one context (the last enumerated
            // with that port) is disposed and removed. With two contexts on port 3, one remains.
            ports.GroupBy(x => x)
                .Where(g => g.Count() > 1)
                .Select(y => y.Key)
                .ToArray()
                .ForEach(dup =>
                {
                    var deviceId = _deviceContexts.Where(c => c.Value.Port == dup).Last().Key;
                    _logger.Error($"[Sanity Check] Duplicate ports detected: Port {dup} device id: {deviceId}");
                    _deviceContexts.Remove(deviceId, out var duplicate);
                    duplicate?.Dispose();
                    added.Remove(deviceId);
                });

            // 2) not detected/created devices
            await Parallel.ForEachAsync(e.Ports.Except(ports).ToArray(), async (missing, token) =>
            {
                _logger.Error($"[Sanity Check] Missing ports detected: {missing}");
                var devicesAddedResult = await AddPort(missing);
                if (devicesAddedResult.IsSuccess)
                {
                    _logger.Debug($"Port added: {missing}");
                    lock (added)
                    {
                        added.Add(devicesAddedResult.Value);
                    }
                }
                else
                {
                    _logger.Debug($"Port not added: {missing}");
                }
            });

            // Subscribers get the selected ids, the added and removed lists, and a copy of the
            // context values taken at publish time.
            _globalEventBus.Publish(new DevicesChanged(
                _deviceContexts.Where(kv => kv.Value.Selected).Select(kv => kv.Key).ToArray(),
                added,
                removed,
                new List<DeviceContext>(_deviceContexts.Values)
            ));
        }
        finally
        {
            // Released in finally so a throwing handler still frees the lock for later events and
            // Clear.
            _portLock.Release();
        }
    }

    /// <summary>
    /// Each read filters and copies anew, so two reads can differ if selection changes in between.
    /// </summary>
    public IReadOnlyCollection<DeviceContext> SelectedDeviceContexts 
        => _deviceContexts.Values.Where(c => c.Selected).ToArray();

    public IReadOnlyCollection<DeviceContext> AllDeviceContexts => _deviceContexts.Values.ToArray();

    /// <summary>
    /// Null unless exactly one device is selected; the getter reads SelectedDeviceContexts twice,
    /// building two snapshots.
    /// </summary>
    public DeviceContext? SingleOnlyDeviceContext =>
        SelectedDeviceContexts.Count != 1 ? null : SelectedDeviceContexts.Single();

    /// <summary>
    /// First key whose Port matches, or null when no context uses that port.
    /// </summary>
    public DeviceId? ToDeviceId(int port)
    {
        using (_deviceIdLock.WaitAndScope())
        {
            return _deviceContexts.Keys.FirstOrDefault(key => key.Port == port);
        }
    }

    /// <summary>
    /// Must be set before BuildRC8Package, which dereferences it without a check.
    /// </summary>
    public FM8Loader? Loader { get; set; }

    /// <summary>
    /// The package carries only the last download-log directory; Prepare(null) completes before it
    /// is returned.
    /// </summary>
    public async Task<Package> BuildDownloadLogsPackage(UploaderConfiguration configuration)
    {
        var package = new Package
        {
            DownloadLogFolder = configuration.DownloadLog.LastDirectory
        };
        await package.Prepare(null);
        return package;
    }

    public async Task<Package> BuildRC8Package(UploaderConfiguration configuration)
    {
        var updateVersion = configuration.Upgrade.Update;
        // Ini entry for the configured update version; its Value is taken directly.
        var updateInfo = Loader!.Ini.GetCurrentConfig(updateVersion).Value;

        var package = new Package();
        // Each archive part is included only when its upgrade flag is set and the ini entry names
        // a file. It is extracted into TemporaryFolderPath and the package points at it there.
        if (configuration.Upgrade.Bootloader && !string.IsNullOrWhiteSpace(updateInfo.BootLoader))
        {
            package.BootloaderFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.BootLoader);
            await Loader.ExtractArchive(updateInfo.BootLoader);
        }

        if (configuration.StandbyImage.Type != StandbyImageOptionType.None)
        {
            Bitmap image;
            if (configuration.StandbyImage.Type == StandbyImageOptionType.File)
            {
                image = new Bitmap(configuration.StandbyImage.Filename!);
            }
            else
            {
                var imagePath = StandbyImageLoader.ResourceFullPath(configuration.StandbyImage.Resource!);
                image = new Bitmap(imagePath);
            }

            // The image is scaled to the size FitKeepAspectRatio gives for the target, then padded
            // with black to the full target size.
            var wantedImageSize = WantedImageSize(image, updateInfo);
            var imageSize = GetImageSize(image, updateInfo);
            var colorsEncoding = GetImageEncoding(updateInfo);
            image = image.ResizeImage(imageSize)
                .PadImage(wantedImageSize, Color.Black);

            // 565 selects the Micrium conversion; only 888 (24-bit BMP) keeps plain bitmap output.
            // A fresh GUID file name keeps repeated builds from overwriting each other.
            var isMicriumRequired = colorsEncoding == ColorsEncoding.ENCODING_565;
            var imageFilenameExtension = colorsEncoding == ColorsEncoding.ENCODING_565 ? "micirum" : "bmp";
            var standbyImageFile = Path.Combine(
                Loader.TemporaryFolderPath,
                $"{Guid.NewGuid()}.{imageFilenameExtension}"
            );
            IFormatImage? formatImage = !isMicriumRequired
                ? image.ConvertToBitmap(colorsEncoding)
                : image.ConvertToMicrium(colorsEncoding);
            // A null conversion result leaves the package without a standby image.
            if ( null != formatImage )
            {
                await File.WriteAllBytesAsync(standbyImageFile, formatImage.GetWholeImageData());
                package.StandbyImageFile = standbyImageFile;
            }
        }

        // A user-chosen Lua file takes precedence over the archive's and is used in place, without
        // extraction.
        if (configuration.Lua.Type == LuaOptionType.File && !string.IsNullOrWhiteSpace(configuration.Lua.Filename))
        {
            package.LuaFile = configuration.Lua.Filename;
        }
        else if (configuration.Upgrade.Lua && !string.IsNullOrWhiteSpace(updateInfo.Lua))
        {
            await Loader.ExtractArchive(updateInfo.Lua);
            package.LuaFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.Lua);
        }

        if (configuration.Upgrade.Fonts && !string.IsNullOrWhiteSpace(updateInfo.Graphics))
        {
            await Loader.ExtractArchive(updateInfo.Graphics);
            package.FontsFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.Graphics);
        }

        // The firmware version is copied together with its file.
        if (configuration.Upgrade.Firmware && !string.IsNullOrWhiteSpace(updateInfo.Firmware))
        {
            await Loader.ExtractArchive(updateInfo.Firmware);
            package.FirmwareFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.Firmware);
            package.FirmwareVersion = updateInfo.FirmwareVersion;
        }

        if (configuration.Upgrade.ZigbeeVCM && !string.IsNullOrWhiteSpace(updateInfo.VCM))
        {
            await Loader.ExtractArchive(updateInfo.VCM);
            package.VCMFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.VCM);
        }

        // The package version is copied together with its file.
        if (configuration.Upgrade.Package && !string.IsNullOrWhiteSpace(updateInfo.Package))
        {
            await Loader.ExtractArchive(updateInfo.Package);
            package.PackageFile = Path.Combine(Loader.TemporaryFolderPath, updateInfo.Package);
            package.PackageVersion = updateInfo.PackageVersion;
        }

        package.PackageDowngradeCheck = updateInfo.PackageDowngradeCheck;
        // Prepare runs only after every file path and version has been assigned.
        await package.Prepare(null);
        return package;
    }

    /// <summary>
    /// Uses StandbyImageLoader defaults unless the ini gives both a positive width and a positive
    /// height; one positive dimension alone is ignored.
    /// </summary>
    private static Size WantedImageSize(Bitmap image, UploaderIniConfig uploaderIniConfig)
    {
        var width = StandbyImageLoader.DEFAULT_WIDTH;
        var height = StandbyImageLoader.DEFAULT_HEIGHT;
        if (uploaderIniConfig.ScreenImageDetails != null && uploaderIniConfig.ScreenImageDetails.Width > 0 && uploaderIniConfig.ScreenImageDetails.Height > 0)
        {
            width = uploaderIniConfig.ScreenImageDetails.Width;
            height = uploaderIniConfig.ScreenImageDetails.Height;
        }
        return new Size(width, height);
    }

    private static Size GetImageSize(Bitmap image, UploaderIniConfig uploaderIniConfig)
    {
        return image.FitKeepAspectRatio(WantedImageSize(image, uploaderIniConfig));
    }

    /// <summary>
    /// Only format "BMP" with depth 24 yields 888; any other depth, any other format or missing
    /// details yields 565.
    /// </summary>
    private static ColorsEncoding GetImageEncoding(UploaderIniConfig uploaderIniConfig)
    {
        if (uploaderIniConfig.ScreenImageDetails != null && uploaderIniConfig.ScreenImageDetails.Format == "BMP")
        {
            if (uploaderIniConfig.ScreenImageDetails.Depth == 24)
                return ColorsEncoding.ENCODING_888;
            return ColorsEncoding.ENCODING_565;
        }
        else
            return ColorsEncoding.ENCODING_565;
    }

    /// <summary>
    /// Returns the port's id after reinitialising an existing context or creating and storing a new
    /// one; errors from Reinit or Create pass through unchanged.
    /// </summary>
    private async Task<Result<DeviceId, TelroFenException>> AddPort(int port)
    {
        // Ports zero or below are rejected before any lookup.
        if (port <= 0)
        {
            return TelroFenExceptions.Generic($"Com port is impossible {port}", null);
        }

        var deviceId = ToDeviceId(port);
        if (deviceId != null)
        {
            var result = await _deviceContexts[deviceId].Reinit();
            return result.IsFailure 
                ? result.Error 
                : deviceId;
        }
        
        deviceId = DeviceId.Create(port);
        var resultContext = await DeviceContext.Create(this, deviceId, _logger, _protocol);
        if (resultContext.IsFailure)
        {
            return resultContext.Error;
        }
        // Only the insert is locked; Create runs outside the lock, so slow device setup does not
        // block lookups.
        using (_deviceIdLock.WaitAndScope())
        {
            _deviceContexts[deviceId] = resultContext.Value;
        }
        _logger.ObjLogInfo(this, $"Create device: {deviceId} : {port}");
        return deviceId;
    }

    /// <summary>
    /// Disposes the context, drops it from the map and has the monitor drop its port; a null or
    /// unknown id gives a failure result.
    /// </summary>
    public async Task<Result<DeviceId>> RemoveDevice(DeviceId id)
    {
        using var idLock = _deviceIdLock.WaitAndScope();
        {
            if (id != null && _deviceContexts.ContainsKey(id))
            {
                var port = _deviceContexts[id].Port;
                _logger.ObjLogInfo(this, $"Remove device: {id} : {port}");
                _deviceContexts[id].Dispose();
                _deviceContexts.Remove(id, out _);
                // Awaited while _deviceIdLock is still held, so lookups and inserts wait until the
                // monitor has dropped the port.
                await _monitor.RemovePort(port);
                return id;
            }
            return Result.Failure<DeviceId>($"Unknown id {id}");
        }
    }

    /// <summary>
    /// Each non-null callback is subscribed on the device's own event bus, and the tokens are
    /// passed to the ControlFlow it returns.
    /// </summary>
    public ControlFlow CreateControlFlow(
        DeviceContext deviceContext,
        Func<ControlFlowEvent, Task>? actionControlFlow = null,
        Func<ControlFlowFileTransferProgressEvent, Task>? actionControlFlowFileTransferProgress = null,
        Func<ControlFlowPackageStepEvent, Task>? actionControlFlowPackageStep = null,
        Func<ControlFlowOnHoldEvent, Task>? actionControlFlowOnHold = null,
        Func<StepChangedEvent, Task>? beforeStepCallBack = null
    )
    {
        var subscriptions = new List<Redbus.SubscriptionToken>();
        if (actionControlFlow != null)
        {
            subscriptions.Add(deviceContext.DeviceContextEventBus.SubscribeAsync(actionControlFlow));
        }

        if (actionControlFlowFileTransferProgress != null)
        {
            subscriptions.Add(deviceContext.DeviceContextEventBus.SubscribeAsync(actionControlFlowFileTransferProgress));
        }

        if (actionControlFlowPackageStep != null)
        {
            subscriptions.Add(deviceContext.DeviceContextEventBus.SubscribeAsync(actionControlFlowPackageStep));
        }

        if (actionControlFlowOnHold != null)
        {
            subscriptions.Add(deviceContext.DeviceContextEventBus.SubscribeAsync(actionControlFlowOnHold));
        }

        if (beforeStepCallBack != null)
        {
            subscriptions.Add(deviceContext.DeviceContextEventBus.SubscribeAsync(beforeStepCallBack));
        }

        return new ControlFlow(deviceContext, _protocol, WifiHelper, subscriptions.ToArray());
    }

    public void Dispose()
    {
        // Clear unsubscribes from the global bus and disposes every device context.
        Clear();
        GC.SuppressFinalize(this);
    }
}
