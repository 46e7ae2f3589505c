/*
 * Renders the main uploader page against the program's services and checks that each panel
 * component is present. It also checks that the localizer returns the key itself for unknown and
 * empty keys and a translation for a known one.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using RoomControllerUploader.Pages;
using TelroFen.Lib.Utils;

namespace TelroFen.Tests;

public class UploaderPageTests
{
    [Fact]
    public void UploaderPageShowsEveryPanel()
    {
        using var context = new BunitContext();
        // In loose mode, JS interop calls return defaults, so components that call JavaScript
        // while rendering do not fail.
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(ProgramFixture.Services);

        var page = context.Render<RoomControllerUploader.Pages.Index>();

        Assert.NotEmpty(page.FindComponents<PortComComponent>());
        Assert.NotEmpty(page.FindComponents<UpgradeComponent>());
        Assert.NotEmpty(page.FindComponents<StandbyImage>());
        Assert.NotEmpty(page.FindComponents<LuaComponent>());
        Assert.NotEmpty(page.FindComponents<UploadComponent>());
        Assert.NotEmpty(page.FindComponents<SaveRestoreComponent>());
        Assert.NotEmpty(page.FindComponents<HistoryComponent>());
        Assert.NotEmpty(page.FindComponents<WifiComponent>());
        Assert.NotEmpty(page.FindComponents<WifiUploadComponent>());
    }

    [Fact]
    public void LocalizerFallsBackToTheKey()
    {
        var localizer = ProgramFixture.Services.GetRequiredService<ILocalizer>();

        // An unknown key comes back unchanged, and an empty key gives an empty string. A real key
        // must give text that differs from the key.
        Assert.Equal("NO_SUCH_KEY", localizer.GetString("NO_SUCH_KEY").Value);
        Assert.Equal(string.Empty, localizer.GetString("").Value);
        Assert.NotEqual("IDS_PROGRAM_TITLE", localizer.GetString("IDS_PROGRAM_TITLE").Value);
    }
}
