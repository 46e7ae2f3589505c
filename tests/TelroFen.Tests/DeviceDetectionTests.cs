using TelroFen.Lib.Enums;

namespace TelroFen.Tests;

public class DeviceDetectionTests
{
    [Fact]
    public async Task SimulatedThermostatIsDetectedThenRemoved()
    {
        // Platform comes back as the string "12", and Logger sets DownloadLogEnabled.
        using (ProgramFixture.StartSimulator(41, o => { o.Platform = 12; o.Model = 2; o.Firmware = "G2.0.0-1-abc"; o.Logger = true; }))
        {
            var device = await ProgramFixture.WaitForDevice(41);
            Assert.Equal(("12", 2, "G2.0.0-1-abc", true), (device.Thermostat.Platform, device.Thermostat.Model, device.Thermostat.Firmware, device.Thermostat.DownloadLogEnabled));
            Assert.Equal(PortStatus.Ready, device.ThermostatStatus);
        }

        // The device is removed some time after the simulator stops. This polls every 200 ms, up
        // to 50 times (10 s).
        for (var i = 0; i < 50 && ProgramFixture.Manager.AllDeviceContexts.Any(d => d.Port == 41); i++)
            await Task.Delay(200);
        Assert.DoesNotContain(ProgramFixture.Manager.AllDeviceContexts, d => d.Port == 41);
    }

    [Fact]
    public async Task UsbLockedThermostatIsListedAsUsbDisabled()
    {
        using var simulator = ProgramFixture.StartSimulator(42, o => o.UsbLocked = true);

        var device = await ProgramFixture.WaitForDevice(42);

        Assert.Equal(PortStatus.UsbDisabled, device.ThermostatStatus);
    }
}
