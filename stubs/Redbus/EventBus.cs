// Stand-in for the Redbus package (not served here): an in-process event bus with the
// members the program calls. Handlers run synchronously on the publisher's thread.
using Redbus.Events;
using Redbus.Interfaces;

namespace Redbus.Events
{
    /// <summary>Base class of every event published on a bus.</summary>
    public abstract class EventBase
    {
    }
}

namespace Redbus.Interfaces
{
    public interface IEventBus
    {
        SubscriptionToken Subscribe<TEventBase>(Action<TEventBase> action) where TEventBase : EventBase;
        void Unsubscribe(SubscriptionToken token);
        void Publish<TEventBase>(TEventBase eventItem) where TEventBase : EventBase;
        Task PublishAsync<TEventBase>(TEventBase eventItem) where TEventBase : EventBase;
    }
}

namespace Redbus
{
    /// <summary>Identifies one subscription, to remove it later.</summary>
    public sealed class SubscriptionToken
    {
        internal SubscriptionToken(Type eventType, Action<EventBase> handler)
        {
            EventType = eventType;
            Handler = handler;
        }

        internal Type EventType { get; }
        internal Action<EventBase> Handler { get; }
    }

    public class EventBus : IEventBus
    {
        private readonly object _lock = new();
        private readonly Dictionary<Type, List<SubscriptionToken>> _subscriptions = new();

        public SubscriptionToken Subscribe<TEventBase>(Action<TEventBase> action) where TEventBase : EventBase
        {
            ArgumentNullException.ThrowIfNull(action);
            var token = new SubscriptionToken(typeof(TEventBase), e => action((TEventBase)e));
            lock (_lock)
            {
                if (!_subscriptions.TryGetValue(token.EventType, out var list))
                    _subscriptions[token.EventType] = list = new List<SubscriptionToken>();
                list.Add(token);
            }
            return token;
        }

        public void Unsubscribe(SubscriptionToken token)
        {
            ArgumentNullException.ThrowIfNull(token);
            lock (_lock)
            {
                if (_subscriptions.TryGetValue(token.EventType, out var list))
                    list.Remove(token);
            }
        }

        public void Publish<TEventBase>(TEventBase eventItem) where TEventBase : EventBase
        {
            ArgumentNullException.ThrowIfNull(eventItem);
            SubscriptionToken[] handlers;
            lock (_lock)
            {
                handlers = _subscriptions.TryGetValue(typeof(TEventBase), out var list) ? list.ToArray() : [];
            }
            foreach (var token in handlers)
                token.Handler(eventItem);
        }

        public Task PublishAsync<TEventBase>(TEventBase eventItem) where TEventBase : EventBase
            => Task.Run(() => Publish(eventItem));
    }
}
