/*
 * Three event types for control flows. One signals that a package upload may start and carries the
 * package and a cancellation token. One wraps a ControlFlow source, a ControlFlowErrorCode and a
 * TelroFenException through AbstractErrorEvent. One reports a PackageStep. The upload event is
 * built only through Create, while ControlFlowEvent offers both a public constructor and Create.
 */
using Redbus.Events;
using TelroFen.Lib.ControlFlows.Package;
using TelroFen.Lib.Events.Abstracts;
using System.Threading;

namespace TelroFen.Lib.Events;

public class ControlFlowCanStartUploadEvent : EventBase
{
    private ControlFlowCanStartUploadEvent(Package package, CancellationToken token)
    {
        Package = package;
        CancellationToken = token;
    }

    public Package Package { get; }
    public CancellationToken CancellationToken { get; }

    public static ControlFlowCanStartUploadEvent Create(Package package, CancellationToken token) => new(package, token);
}
public class ControlFlowErrorEvent : AbstractErrorEvent<ControlFlows.ControlFlow, ControlFlows.ControlFlowErrorCode>
{
    public ControlFlowErrorEvent(ControlFlows.ControlFlow source, ControlFlows.ControlFlowErrorCode code, Exceptions.TelroFenException exception) : base(source, code, exception)
    {
    }
}


public class ControlFlowEvent : EventBase
{
    public ControlFlowEvent(PackageStep step)
    {
        Step = step;
    }

    public PackageStep Step { get; }

    public static ControlFlowEvent Create(PackageStep step) => new(step);
}
