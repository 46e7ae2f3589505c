/*
 * Logging extensions on the Serilog ILogger. The ObjLog* helpers each fix a LogEventLevel and pass
 * it to ObjLogLevel, which prefixes the message with the object's type name and hash code so that
 * messages from one instance can be grouped.
 */
using Microsoft.Extensions.DependencyInjection;

using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Exceptions;

using Serilog;
using Serilog.Events;

using System;

namespace TelroFen.Lib.Extensions;

public static class LoggerExtensions
{
    public static void LogSEUploadException(this ILogger logger, TelroFenException exception)
    {
    }

    public static void LogException(this ILogger logger, Exception exception)
    {
    }

    public static void ObjLogVerbose<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Verbose, obj, info);

    public static void ObjLogDebug<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Debug, obj, info);

    public static void ObjLogInfo<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Information, obj, info);

    public static void ObjLogWarn<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Warning, obj, info);

    public static void ObjLogError<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Error, obj, info);

    public static void ObjLogFatal<T>(this ILogger logger, T obj, string info) where T : class
    => logger.ObjLogLevel(LogEventLevel.Fatal, obj, info);

    public static void ObjLogLevel<T>(this ILogger logger, LogEventLevel level, T obj, string info) where T : class
    => logger.Write(level, $"[{obj.GetType().Name}][{obj.GetHashCode()}] {info}");
}
