// Stand-in for the Windows App SDK, WebView2 and CsWinRT types the program names (Microsoft.UI.Xaml.Application.Start,
// WebView2 and its event arguments, WinRT.CastExtensions) and for MAUI's Windows head, MauiWinUIApplication.
// Application.Start makes the calling thread the UI thread (Microsoft.Maui.Dispatching.Dispatcher) until Exit, which the
// host calls when it stops (Ctrl+C); MauiWinUIApplication builds the MauiApp when launched, shows the application's
// MainPage, and disposes the MauiApp (its container, so the application too) at the end.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace Microsoft.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);
    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public class ApplicationInitializationCallbackParams { }
    /// <summary>
    /// Carries no launch data in this stub, while the Windows App SDK class exposes the launch
    /// arguments through Arguments.
    /// </summary>
    public class LaunchActivatedEventArgs { }

    public class UnhandledExceptionEventArgs : EventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
        public string Message => Exception.Message;
        public bool Handled { get; set; }
    }

    public class Application
    {
        private static Application? _current;

        public Application() => _current = this;

        /// <summary>The running application; before one is made (tests), a plain one.</summary>
        public static Application Current => _current ?? new Application();

        public event UnhandledExceptionEventHandler? UnhandledException;

        /// <summary>Runs the UI thread on the calling thread: the callback makes the application, which is then launched.</summary>
        public static void Start(ApplicationInitializationCallback callback)
        {
            Maui.Dispatching.Dispatcher.Run(() =>
            {
                callback(new ApplicationInitializationCallbackParams());
                Current.OnLaunched(new LaunchActivatedEventArgs());
            });
            Current.OnExited();
        }

        public void Exit() => Maui.Dispatching.Dispatcher.Stop();

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }
        internal virtual void OnExited() { }

        /// <summary>True when a handler marked it handled.</summary>
        internal bool OnUnhandledException(Exception exception)
        {
            var args = new UnhandledExceptionEventArgs(exception);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }
}

namespace Microsoft.Maui
{
    public abstract class MauiWinUIApplication : Microsoft.UI.Xaml.Application
    {
        private MauiApp? _mauiApp;

        public static new MauiWinUIApplication Current => (MauiWinUIApplication)Microsoft.UI.Xaml.Application.Current;

        public IServiceProvider Services { get; protected set; } = null!;
        public IApplication Application { get; protected set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            _mauiApp = CreateMauiApp();
            Services = _mauiApp.Services;
            Application = Services.GetRequiredService<IApplication>();
            ((Controls.Application)Application).OpenWindow();
        }

        internal override void OnExited() => _mauiApp?.Dispose();
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Microsoft.UI.Xaml.Controls
{
    /// <summary>The browser stands for it; its events are never raised (no browser process is started here).</summary>
    public class WebView2
    {
        public Uri? Source { get; set; }
        /// <summary>
        /// Handlers added here are dropped, while the real WebView2 raises this event once its
        /// CoreWebView2 is ready or has failed to start.
        /// </summary>
        public event TypedEventHandler<WebView2, CoreWebView2InitializedEventArgs>? CoreWebView2Initialized { add { } remove { } }
        public event TypedEventHandler<WebView2, CoreWebView2ProcessFailedEventArgs>? CoreProcessFailed { add { } remove { } }
        public override string ToString() => $"WebView2 {Source}";
    }

    public class CoreWebView2InitializedEventArgs : EventArgs
    {
        public Exception? Exception { get; init; }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2ProcessFailedReason { Unexpected, Unresponsive, Terminated, Crashed, LaunchFailed, OutOfMemory }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }

    public class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
        public string? TargetCompatibleBrowserVersion { get; set; }
    }

    public class CoreWebView2FrameInfo
    {
        public string Name { get; init; } = "";
        public string Source { get; init; } = "";
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedReason Reason { get; init; }
        public int ExitCode { get; init; }
        public string ProcessDescription { get; init; } = "";
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; init; }
        public IReadOnlyList<CoreWebView2FrameInfo> FrameInfosForFailedProcess { get; init; } = [];
    }
}

namespace WinRT
{
    public static class CastExtensions
    {
        /// <summary>A .NET object is its own projection: a cast.</summary>
        public static T As<T>(this object value) => (T)value;
    }
}
