/*
 * Startup page that checks for a required driver before the app moves on to its main page. The
 * constructor binds the page to itself and queues CheckDriver on the dispatcher. CheckDriver
 * either replaces App.MainPage or, when the driver is missing, raises property changes so the XAML
 * shows the install, skip and always-skip choices. A stored preference can bypass the check on
 * every launch.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Utils;
using Serilog;
using RoomControllerUploader.WinUI;

namespace RoomControllerUploader;

public partial class DriverCheck : ContentPage
{
    private readonly App _app;
    private readonly ILocalizer _localizer;
    private readonly ILogger _logger;

    public bool DisplayDriverCheck => DriverInstalled;
    public bool DisplayDriverMissing => !DriverInstalled;

    public string DriverCheckTitle => (string)_localizer.GetString("IDS_DRIVER_CHECK_TITLE");
    public string DriverNotDetected => (string)_localizer.GetString("IDS_DRIVER_NOT_DETECTED");
    /// <summary>
    /// The placeholder is filled with "x64" or "x86" depending on the operating system's bitness.
    /// </summary>
    public string DriverInstruction => (string)_localizer.GetString("IDS_DRIVER_WOULD_YOU_LIKE_TO_INSTALL",
        Environment.Is64BitOperatingSystem ? "x64" : "x86");
    public string DriverInstall => (string)_localizer.GetString("IDS_DRIVER_INSTALL");
    public string DriverSkip => (string)_localizer.GetString("IDS_DRIVER_SKIP");
    public string DriverAlwaysSkip => (string)_localizer.GetString("IDS_DRIVER_ALWAYS_SKIP");

    private const string _skipDriverCheckPreferenceKeyword = "skip_driver_check";
    public bool SkipDriverCheckPreference
    {
        get { return Preferences.Default.Get(_skipDriverCheckPreferenceKeyword, false); }
        set { Preferences.Default.Set(_skipDriverCheckPreferenceKeyword, value); }
    }

    /// <summary>
    /// Starts true so DisplayDriverMissing stays false until CheckDriver has actually run.
    /// </summary>
    public bool DriverInstalled = true;

    public DriverCheck(App app)
    {
        _app = app;
        _localizer = StaticServiceProvider.Provider.GetRequiredService<ILocalizer>();
        _logger = StaticServiceProvider.Provider.GetRequiredService<ILogger>();

        BindingContext = this;
        InitializeComponent();

        // Queued rather than called directly, so any MainPage swap happens after construction
        // finishes.
        Dispatcher.Dispatch(CheckDriver);
    }

    public void OnInstallAction(object sender, EventArgs e)
    {
        // Opens Explorer on the Driver folder under the current working directory, then ends the
        // process with exit code 0.
        Process.Start(new ProcessStartInfo("explorer.exe", Environment.CurrentDirectory + @"\Driver\"""));
        Environment.Exit(0);
    }

    public void OnSkipAction(object sender, EventArgs e)
    {
        MoveToMainPage();
    }

    public void OnAlwaysSkipAction(object sender, EventArgs e)
    {
        // Persisted, so later launches take the early return in CheckDriver.
        SkipDriverCheckPreference = true;
        MoveToMainPage();
    }

    private void MoveToMainPage()
    {
        _app.MainPage = new MainPage(_logger);
    }

    public void CheckDriver()
    {
        _logger.Information("Checking driver installed");

        if (SkipDriverCheckPreference)
        {
            _logger.Warning("Driver check skipped");
            MoveToMainPage();
            return;
        }

        DriverInstalled = STMicroelectronicsDriver.IsDriverInstalled();
        _logger.Warning(DriverInstalled ? "Driver installed" : "Driver not installed");

        if (DriverInstalled)
        {
            MoveToMainPage();
            return;
        }

        // Both notifications are needed because the two display properties are computed from a
        // plain field that raises no change events itself.
        OnPropertyChanged(nameof(DisplayDriverCheck));
        OnPropertyChanged(nameof(DisplayDriverMissing));
    }
}
