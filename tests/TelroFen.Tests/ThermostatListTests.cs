/*
 * Checks how the thermostat list groups devices and limits selection to one model. Three
 * simulators start: two with the same platform and model, and one with another. The port component
 * is rendered against the program's services, and the test ticks boxes and reads the manager's
 * selected devices. It also checks the navbar count, the disabled state, and the warning toast
 * shown when a device of another model is ticked.
 */
using BlazorStrap;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RoomControllerUploader.Pages;
using TelroFen.Lib.Utils;

namespace TelroFen.Tests;

public class ThermostatListTests
{
    [Fact]
    public async Task SameModelSelectsTogetherAndAnotherModelIsRefused()
    {
        using var first = ProgramFixture.StartSimulator(50, o => { o.Platform = 12; o.Model = 2; });
        using var second = ProgramFixture.StartSimulator(51, o => { o.Platform = 12; o.Model = 2; });
        using var other = ProgramFixture.StartSimulator(52, o => { o.Platform = 14; o.Model = 3; });
        // Each wait allows up to 60 seconds because three ports have to be detected.
        foreach (var port in new[] { 50, 51, 52 })
            await ProgramFixture.WaitForDevice(port, 60000);

        using var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);
        var localizer = context.Services.GetRequiredService<ILocalizer>();
        var toaster = context.Services.GetRequiredService<IBlazorStrap>().Toaster;
        var list = context.Render<PortComComponent>();
        string[] Selected() => ProgramFixture.Manager.SelectedDeviceContexts.Select(d => $"COM{d.Port}").Order().ToArray();

        // Groups are headed by platform, so the two platforms must yield two distinct headers.
        var headers = list.FindAll("h5.header").Select(h => h.TextContent).ToList();
        Assert.Contains("TC600 (12)", headers);
        Assert.Contains("TC700 (14)", headers);

        list.Find("#port-50").Change(true);
        list.Find("#port-51").Change(true);
        Assert.Equal(["COM50", "COM51"], Selected());
        // The counter text updates after rendering, so the assertion is retried until it reads "2"
        // followed by the localized label.
        list.WaitForAssertion(() => Assert.Equal($"2 {localizer.GetString("IDS_SELECTED_THERMOSTATS")}", list.Find(".navbar-text").TextContent));
        Assert.True(list.Find("#port-52").HasAttribute("disabled"));

        // bUnit still raises the change event on a disabled input. The component must refuse it
        // itself: it leaves the box unchecked, keeps the selection, and shows a warning toast.
        list.Find("#port-52").Change(true);
        list.WaitForAssertion(() => Assert.False(list.Find("#port-52").HasAttribute("checked")));
        Assert.Equal(["COM50", "COM51"], Selected());
        Assert.Contains(toaster.Children, t => t.Content == localizer.GetString("CANNOT_SELECT") && t.Color == BSColor.Warning);

        // The comma in the id is escaped for the CSS selector. Unchecking this select-all box
        // clears both selected devices.
        list.Find("#port-selectall2\\,12").Change(false);
        Assert.Empty(Selected());
    }
}
