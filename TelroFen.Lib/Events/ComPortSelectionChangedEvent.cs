/*
 * Event payload for a COM port selection change. It holds the device chosen now and every selected
 * device context, and can only be built through Create. FirmwareUnrecognized stays settable after
 * creation.
 */
using Redbus.Events;
using TelroFen.Lib.Devices;
using System.Collections.Generic;

namespace TelroFen.Lib.Events;

public class ComPortSelectionChangedEvent : EventBase
{
    public IEnumerable<DeviceContext> SelectedDeviceContexts { get; }
    public DeviceContext SelectedDevice { get; }
    public bool FirmwareUnrecognized { get; set; }

    private ComPortSelectionChangedEvent(DeviceContext selectedDevice, IEnumerable<DeviceContext> selectedDeviceContexts)
    {
        SelectedDeviceContexts = selectedDeviceContexts;
        SelectedDevice = selectedDevice;
    }

    public static ComPortSelectionChangedEvent Create(DeviceContext selectedDevice, IEnumerable<DeviceContext> allSelectedDevices) => new(selectedDevice, allSelectedDevices);
}
