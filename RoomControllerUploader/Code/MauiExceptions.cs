/*
 * Relays the process-wide AppDomain UnhandledException and FirstChanceException events through
 * static events of this class.
 */
using System.Runtime.ExceptionServices;

namespace RoomControllerUploader.Code;

/// <summary>Raises the process's unhandled and first-chance exceptions to the app's logger.</summary>
public static class MauiExceptions
{
    /// <summary>
    /// Runs on first use of the class, such as subscribing to an event. Until a handler is
    /// attached, each ?.Invoke does nothing.
    /// </summary>
    static MauiExceptions()
    {
        AppDomain.CurrentDomain.UnhandledException += (sender, args) => UnhandledException?.Invoke(sender, args);
        AppDomain.CurrentDomain.FirstChanceException += (sender, args) => FirstChanceException?.Invoke(sender, args);
    }

    public static event EventHandler<UnhandledExceptionEventArgs>? UnhandledException;

    public static event EventHandler<FirstChanceExceptionEventArgs>? FirstChanceException;
}
