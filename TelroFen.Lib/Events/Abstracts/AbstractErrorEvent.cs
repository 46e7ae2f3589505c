/*
 * Base for error events that carry the object raising the error, a typed error code and the
 * exception, all fixed when the event is constructed.
 */
using Redbus.Events;
using TelroFen.Lib.Exceptions;

namespace TelroFen.Lib.Events.Abstracts;

public abstract class AbstractErrorEvent<TSource, TCode> : EventBase
{
    protected AbstractErrorEvent(TSource source, TCode code, TelroFenException exception)
    {
        Source = source;
        Code = code;
        Exception = exception;
    }

    public TSource Source { get; }
    public TCode Code { get; }
    public TelroFenException Exception { get; }
}
