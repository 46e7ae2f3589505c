// Stand-in for the CoAPnet package (not served here), written from the program's callers
// (CoAP_Pdu.cs): a logger that forwards messages to the sinks registered on it.
namespace CoAPnet.Logging;

public enum CoapNetLogMessageLevel { Debug, Info, Warning, Error }

public sealed class CoapNetLogMessage(CoapNetLogMessageLevel level, string message)
{
    public CoapNetLogMessageLevel Level { get; } = level;
    public string Message { get; } = message;
    public override string ToString() => $"[CoAPnet {Level}] {Message}";
}

public interface ICoapNetLoggerSink
{
    void ProcessLogMessage(CoapNetLogMessage logMessage);
}

public sealed class CoapNetLogger
{
    readonly List<ICoapNetLoggerSink> _sinks = [];

    public void RegisterSink(ICoapNetLoggerSink sink)
    {
        ArgumentNullException.ThrowIfNull(sink);
        lock (_sinks) _sinks.Add(sink);
    }

    internal void Publish(CoapNetLogMessageLevel level, string message)
    {
        ICoapNetLoggerSink[] sinks;
        lock (_sinks) sinks = [.. _sinks];
        var logMessage = new CoapNetLogMessage(level, message);
        foreach (var sink in sinks) sink.ProcessLogMessage(logMessage);
    }
}
