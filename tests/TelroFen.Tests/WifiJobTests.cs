/*
 * Drives a simulated thermostat's Wi-Fi module end to end through a control flow created for a
 * discovered device. Each test starts a simulator on its own number (80 or 81) and waits for that
 * device. It then calls ExtractWifiConfig, which must succeed before settings are read or sent.
 * Pushed values are checked against the JSON state the simulator holds. The uploader Wi-Fi
 * settings are taken from the fixture's service provider.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.Configuration;
using TelroFen.Lib.Devices;
using TelroFen.Lib.Extensions;

namespace TelroFen.Tests;

public class WifiJobTests
{
    [Fact]
    public async Task NewModuleIsAuthenticatedThenHoldsThePushedSettings()
    {
        using var simulator = ProgramFixture.StartSimulator(80);
        var device = await ProgramFixture.WaitForDevice(80);
        // Started without WifiUser or WifiPassword options, the module reports itself present but
        // not yet authenticated.
        Assert.Equal(WifiStatus.PresentNotAuthenticated, device.Thermostat.WifiStatus);

        var wifi = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>().Wifi;
        (wifi.Network.SSID, wifi.Network.Password, wifi.Network.HiddenNetwork) = ("Atelier Été", "wifi-pass-1", false);
        (wifi.IPConfiguration.Type, wifi.IPConfiguration.IPAddress, wifi.IPConfiguration.Netmask, wifi.IPConfiguration.Gateway) =
            (WifiIPConfigurationType.Static, "10.0.0.30", "255.255.255.0", "10.0.0.1");
        (wifi.BACNetIp.Enabled, wifi.BACNetIp.Port, wifi.BACNetIp.InstanceNumber) = (true, 47808, 5001);
        (wifi.DateTime.NTPEnabled, wifi.DateTime.Server) = (true, "ntp.example.org");
        // The filled-in settings must pass validation before they are pushed.
        Assert.True(wifi.Validate().IsSuccess);

        device.Wifi.UserAuthentication.Password = "Secret123";
        using var flow = ProgramFixture.Manager.CreateControlFlow(device);
        // Extraction authenticates with the password set above and fills device.Wifi.Module, whose
        // firmware version and MAC address are checked next.
        Assert.True((await flow.ExtractWifiConfig(device.Wifi, wifi)).IsSuccess);
        Assert.Equal(("2.4.1", "02:54:46:00:00:50"), (device.Wifi.Module.FirmwareVersion, device.Wifi.Module.MACAddress));
        Assert.True((await flow.SendWifiConfig(device.Wifi, wifi)).IsSuccess);

        var held = JsonNode.Parse(simulator.WifiState!)!;
        // The simulator keeps only the admin user's hash, which must equal the hash computed on
        // the device side.
        Assert.Equal(device.Wifi.UserAuthentication.PasswordHash, (string?)held["users"]!["admin"]!["hash"]);
        Assert.Equal(("Atelier Été", wifi.Network.PasswordPsk), ((string?)held["wifi"]!["id"], (string?)held["psk"]));
        Assert.Equal(("static", "10.0.0.30", "10.0.0.1"), ((string?)held["network"]!["nm"], (string?)held["network"]!["ip"], (string?)held["network"]!["gw"]));
        // Booleans are held as integers, so an Enabled value of true reads back as 1.
        Assert.Equal((1, 47808, 5001), ((int)held["bacnet"]!["ben"]!, (int)held["bacnet"]!["bpt"]!, (int)held["bacnet"]!["bin"]!));
        Assert.Equal((1, "ntp.example.org"), ((int)held["time"]!["ntp"]!, (string?)held["time"]!["ntpu"]));

        // Read back, the module's UTF-8 reply keeps the accented SSID.
        Assert.True((await flow.ExtractWifiConfig(device.Wifi, wifi)).IsSuccess);
        Assert.Equal("Atelier Été", device.Wifi.Module.NetworkSSID);

        // A Wi-Fi backup without a BACnet port restores the rest.
        var backup = JsonNode.Parse(wifi.ToJson())!;
        // With Port removed from the backup, Override still succeeds and sets the SSID back from
        // "Other" to "Atelier Été".
        backup["BACNetIp"]!.AsObject().Remove("Port");
        wifi.Network.SSID = "Other";
        Assert.True((await wifi.Override(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(backup.ToJsonString())))).IsSuccess);
        Assert.Equal("Atelier Été", wifi.Network.SSID);
    }

    [Fact]
    public async Task KnownModuleRefusesAWrongPassword()
    {
        // These options give the module existing credentials, so only the matching password can
        // authenticate.
        using var simulator = ProgramFixture.StartSimulator(81, o => { o.WifiUser = "admin"; o.WifiPassword = "Known123!"; });
        var device = await ProgramFixture.WaitForDevice(81);
        var wifi = ProgramFixture.Services.GetRequiredService<UploaderConfiguration>().Wifi;
        using var flow = ProgramFixture.Manager.CreateControlFlow(device);

        device.Wifi.UserAuthentication.Password = "Wrong1234";
        // The same flow is reused after the failure, and retrying with the correct password
        // succeeds.
        Assert.True((await flow.ExtractWifiConfig(device.Wifi, wifi)).IsFailure);

        device.Wifi.UserAuthentication.Password = "Known123!";
        Assert.True((await flow.ExtractWifiConfig(device.Wifi, wifi)).IsSuccess);
        Assert.Equal("2.4.1", device.Wifi.Module.FirmwareVersion);
    }
}
