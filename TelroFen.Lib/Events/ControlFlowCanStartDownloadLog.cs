/*
 * Event that hands a package and a cancellation token to the handler that starts download-log
 * work. Both values are fixed at creation, and the private constructor leaves Create as the way to
 * build it.
 */
using Redbus.Events;
using TelroFen.Lib.ControlFlows.Package;
using System.Threading;

namespace TelroFen.Lib.Events;

public class ControlFlowCanStartDownloadLog : EventBase
{
    private ControlFlowCanStartDownloadLog(Package package, CancellationToken token)
    {
        Package = package;
        CancellationToken = token;
    }

    public Package Package { get; }
    public CancellationToken CancellationToken { get; }

    public static ControlFlowCanStartDownloadLog Create(Package package, CancellationToken token) => new(package, token);
}
