using System.Diagnostics;

namespace RoomControllerUploader.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// App construction lives in MauiProgram. WindowHandle below is zero while the process has no
	/// main window.
	/// </summary>
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

	/// <summary>The handle of the app's main window.</summary>
	public IntPtr WindowHandle => Process.GetCurrentProcess().MainWindowHandle;
}
