/*
 * Polls the serial port hardware on a background thread and publishes a SerialPortEvent on the
 * global event bus whenever the set of detected port numbers differs from the known Ports. Monitor
 * starts the thread. Each loop sleeps through the sleep service, skips work while paused, and
 * calls GetPortStatus, which compares the two sets under the semaphore. Ports is the shared state:
 * the loop replaces it after publishing, and Clear, ClearPorts and RemovePort edit it under the
 * same semaphore, so a port dropped from Ports but still attached is reported as added on the next
 * poll. Stop clears the run flag and joins the thread, and Dispose calls Stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Redbus.Interfaces;
using Serilog;
using TelroFen.Lib.Communication.SerialPort;
using TelroFen.Lib.Events;
using TelroFen.Lib.Extensions;
using System.Threading;
using System.Threading.Tasks;
using TelroFen.Lib.Utils;

namespace TelroFen.Lib.Communication.SerialPort.Monitor;

public class SerialPortMonitor : IDisposable
{
    private Thread? _thread;
    private bool _monitorContinue;
    private bool _monitorOnPause;

    public IEnumerable<int> Ports { get; private set; } = Array.Empty<int>();
    private readonly ISerialPortHardware _serialPortHardware;
    private readonly ISleepService _sleepService;
    private readonly ILogger _logger;
    private readonly IEventBus _globalEventBus;

    private readonly SemaphoreSlim _portNamesLock = new(1, 1);

    public SerialPortMonitor(IEventBus globalEventBus, ILogger logger, ISerialPortHardware serialPortHardware,
        ISleepService sleepService)
    {
        logger.Error("SerialPortMonitor created");

        _globalEventBus = globalEventBus;
        _logger = logger;
        _serialPortHardware = serialPortHardware;
        _sleepService = sleepService;
    }

    public void Monitor()
    {
        // A second call does nothing, and Stop does not reset _thread, so a stopped monitor cannot
        // be started again.
        if (_thread != null) return;

        _logger.Error("SerialPortMonitor monitor [START]");
        _thread = new Thread(() =>
        {
            _logger.Error("SerialPortMonitor monitor thread [START]");
            try
            {
                while (_monitorContinue)
                {
                    _sleepService.Sleep();
                    if (_monitorOnPause) continue;

                    var status = GetPortStatus();
                    // Pause is checked again because PauseMonitor may be called while
                    // GetPortStatus runs; a discarded change leaves Ports as it was, so the next
                    // poll after resuming finds the same difference again.
                    if (status is { HasChanged: true } && !_monitorOnPause)
                    {
                        _globalEventBus.Publish(
                            new SerialPortEvent(status.Ports, status.PortsAdded, status.PortsRemoved));
                        // Ports is replaced only after the event is published, so handlers still
                        // see the previous set in Ports.
                        Ports = status.Ports;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("SerialPortMonitor thread exception");
                _logger.LogException(ex);
            }

            _logger.Error("SerialPortMonitor monitor thread [END]");
        });

        // The flag is set before Start so the loop's first check sees true and does not exit at
        // once.
        _monitorContinue = true;
        _thread.Start();
    }

    /// <summary>
    /// False before Monitor is called, while paused, and after Stop.
    /// </summary>
    public bool IsRunning => _monitorContinue && !_monitorOnPause;

    public SerialPortStatus? GetPortStatus()
    {
        try
        {
            using var _ = _portNamesLock.WaitAndScope();
            // Duplicates are dropped and the numbers are sorted, so a hardware list of 5, 3, 5
            // becomes 3, 5.
            var ports = _serialPortHardware.GetPorts().Distinct().OrderBy(p => p);

            _logger.ObjLogVerbose(this, "detected ports: " + string.Join(", ", ports));
            _logger.ObjLogVerbose(this, "current ports compare: " + string.Join(", ", Ports));
            // With Ports {3, 5} and detected {5, 3}, the sets match and the returned status has no
            // added or removed lists, so HasChanged is false.
            if (Ports.OrderBy(p => p).SequenceEqual(ports))
                return new SerialPortStatus { Ports = ports };

            // With Ports {3, 5} and detected {3, 7}, PortsAdded is {7} and PortsRemoved is {5}.
            var portsAdded = ports.Except(Ports).Distinct().OrderBy(p => p);
            var portsRemoved = Ports.Except(ports).Distinct().OrderBy(p => p);

            _logger.ObjLogVerbose(this,
                "different ports: " + string.Join(", ", portsAdded) + " : " + string.Join(", ", portsRemoved));

            return new SerialPortStatus
            {
                Ports = ports,
                PortsAdded = portsAdded,
                PortsRemoved = portsRemoved,
            };
        }
        catch (TimeoutException)
        {
            // A timeout is logged and Empty is returned; its HasChanged is false, so the poll loop
            // publishes nothing.
            _logger.Error("GetPortStatus timeout");
        }

        return SerialPortStatus.Empty;
    }

    public void PauseMonitor()
    {
        _monitorOnPause = true;
    }

    public void ResumeMonitor()
    {
        _monitorOnPause = false;
    }

    public void Clear()
    {
        using var _ = _portNamesLock.WaitAndScope();
        var prevPorts = Ports;
        Ports = Array.Empty<int>();
        // Every previously known port is reported as removed, and none as added.
        _globalEventBus.Publish(new SerialPortEvent(Ports, Array.Empty<int>(), prevPorts));
    }

    public void ClearPort(int port)
    {
        ClearPorts(new[] { port });
    }

    public void ClearPorts(IEnumerable<int> ports)
    {
        IEnumerable<int> removedPorts;
        using (var _ = _portNamesLock.WaitAndScope())
        {
            // Only ports that are currently known are reported as removed; the event is published
            // even when none match.
            removedPorts = Ports.Where(x => ports.Contains(x));
            Ports = Ports.Where(x => !removedPorts.Contains(x));
            _globalEventBus.Publish(new SerialPortEvent(Ports, Array.Empty<int>(),
                removedPorts));
        }
    }

    /// <summary>
    /// Empties Ports and pauses polling for one second. The first poll after resuming then reports
    /// every attached port as added. The returned task completes once polling has resumed.
    /// </summary>
    public Task DebugReset()
    {
        Ports = Array.Empty<int>();
        PauseMonitor();
        return Task.Run(async () =>
        {
            await Task.Delay(1000);
            ResumeMonitor();
        });
    }

    /// <summary>
    /// Drops the port without publishing an event; if it is still attached, the next poll reports
    /// it as added.
    /// </summary>
    public async Task RemovePort(int port)
    {
        using (await _portNamesLock.WaitAsyncAndScope().ConfigureAwait(false))
        {
            Ports = Ports.Where(x => x != port);
            _logger.ObjLogVerbose(this, $"removed port: {port}");
            _logger.ObjLogVerbose(this, "current ports: " + string.Join(", ", Ports));
        }
    }

    public void Stop()
    {
        // The loop checks this flag only after its current sleep, so Join can block for up to one
        // sleep interval.
        _monitorContinue = false;
        _thread?.Join();
        if (_thread != null)
            GC.SuppressFinalize(_thread);
    }

    public void Dispose()
    {
        Stop();
    }
}
