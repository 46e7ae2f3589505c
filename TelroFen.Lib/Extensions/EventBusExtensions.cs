/*
 * Wraps Redbus subscriptions in four ways: async handlers whose faults are logged, handlers
 * guarded by a filter, a subscription that ends when an IDisposable is disposed, and relaying one
 * event type from one bus to another. Each helper returns the token or disposable that ends the
 * subscription.
 */
using Redbus;
using Redbus.Events;

using Redbus.Interfaces;

using Microsoft.Extensions.DependencyInjection;
using TelroFen.Lib.AppGeneral;
using TelroFen.Lib.Utils;

using System;
using System.Threading.Tasks;

namespace TelroFen.Lib.Extensions;

public static class EventBusExtensions
{
    public static SubscriptionToken SubscribeAsync<TEventBase>(this IEventBus bus, Func<TEventBase, Task> func)
        where TEventBase : EventBase
        => bus.Subscribe<TEventBase>(e =>
        {
            // The handler starts the task and does not await it, so the bus moves on at once. Only
            // a faulted task reaches the continuation, which resolves the Serilog logger from
            // StaticServiceProvider when the fault happens.
            func(e).ContinueWith(t => StaticServiceProvider.Provider.GetRequiredService<Serilog.ILogger>().LogException(t.Exception!),
                TaskContinuationOptions.OnlyOnFaulted);
        });

    public static SubscriptionToken Subscribe<TEventBase>(this IEventBus bus, Func<TEventBase, bool> filter, Action<TEventBase> action)
    where TEventBase : EventBase
    => bus.Subscribe<TEventBase>(evt =>
    {
        // Events that fail the filter are dropped silently, so the action only sees matching
        // events.
        if (filter(evt))
        {
            action(evt);
        }
    });

    public static IDisposable SubscribeAndScope<TEventBase>(this IEventBus bus, Action<TEventBase> action)
        where TEventBase : EventBase
    {
        SubscriptionToken token = bus.Subscribe(action);
        // Disposing the returned object unsubscribes with the captured token, which ties the
        // subscription to a using block.
        return new ScopeAction(() => { bus.Unsubscribe(token); });
    }

    public static SubscriptionToken ForwardEvent<TEventBase>(this IEventBus bus, IEventBus targetBus)
    where TEventBase : EventBase
    => bus.Subscribe<TEventBase>(e =>
    {
        // The same event instance is published on the target bus, so handlers on both buses share
        // it.
        targetBus.Publish(e);
    });
}
