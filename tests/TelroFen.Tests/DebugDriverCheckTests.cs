using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Storage;
using RoomControllerUploader;
using RoomControllerUploader.Shared;

namespace TelroFen.Tests;

public class DebugDriverCheckTests
{
    [Fact]
    public async Task DebugMenuClearsTheEepromOfTheSelectedThermostatOnly()
    {
        using var selected = ProgramFixture.StartSimulator(43);
        using var unselected = ProgramFixture.StartSimulator(44);
        var device = await ProgramFixture.WaitForDevice(43);
        await ProgramFixture.WaitForDevice(44);
        // Only unit 43 is selected. The flag is reset in finally so a failed assertion does not
        // leave it selected for later tests.
        device.Selected = true;
        try
        {
            using var context = new BunitContext();
            context.JSInterop.Mode = JSRuntimeMode.Loose;
            context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
            var menu = context.Render<DebugComponent>();

            menu.Find("button.dropdown-toggle").Click();
            // Single also checks that the menu has exactly one "Clear EEPROM" item.
            menu.FindAll("button.dropdown-item").Single(b => b.TextContent == "Clear EEPROM").Click();

            menu.WaitForAssertion(() => Assert.Contains(selected.Requests, r => r.Contains("EEPROM cleared")), TimeSpan.FromSeconds(10));
            // This is checked only after the selected unit has been cleared, so a late clear of
            // the other unit would still be caught.
            Assert.DoesNotContain(unselected.Requests, r => r.Contains("EEPROM cleared"));
        }
        finally
        {
            device.Selected = false;
        }
    }

    [Fact]
    public void AlwaysSkipIsKeptByTheNextDriverCheck()
    {
        // The preferences file is per process, so the first page is still DriverCheck unless an
        // earlier test in this run set skip_driver_check.
        var app = (App)ProgramFixture.Services.GetRequiredService<IApplication>();
        var check = Assert.IsType<DriverCheck>(app.MainPage);

        check.OnAlwaysSkipAction(this, EventArgs.Empty);

        Assert.True(Preferences.Default.Get("skip_driver_check", false));
        Assert.IsType<MainPage>(app.MainPage);

        app.MainPage = new DriverCheck(app);
        ((DriverCheck)app.MainPage).CheckDriver(); // what its constructor queues to the UI thread

        // A new DriverCheck reads the stored choice and goes straight to MainPage.
        Assert.True(Preferences.Default.Get("skip_driver_check", false));
        Assert.IsType<MainPage>(app.MainPage);
    }
}
