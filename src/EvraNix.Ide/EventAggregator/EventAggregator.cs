/*
 * Provides an in-process publish/subscribe hub. EventAggregator hands out one PubSubEvent per
 * payload type, creating it on first request, and the extension method registers the aggregator as
 * a singleton. Subscribing wraps the handler in a Subscription that holds the handler's target
 * strongly or weakly and, for UIThread, records the subscriber's synchronization context. The
 * returned token removes the subscription the first time it is disposed. Publish works on a
 * snapshot of the list, skips handlers whose filter rejects the payload, and drops subscriptions
 * whose weakly held target has been collected.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace EvraNix.EventAggregator;

public enum ThreadOption
{
    /// <summary>The subscriber is called on the thread that publishes.</summary>
    PublisherThread,
    /// <summary>The subscriber is called through the synchronization context captured when it subscribed.</summary>
    UIThread
}

public interface IEventAggregator
{
    PubSubEvent<TEvent> GetEvent<TEvent>();
}

public sealed class EventAggregator : IEventAggregator
{
    /// <summary>
    /// Keyed by payload type; each value is the PubSubEvent&lt;T&gt; for that same type, which is
    /// why the cast below always succeeds.
    /// </summary>
    private readonly Dictionary<Type, object> _events = new();

    public PubSubEvent<TEvent> GetEvent<TEvent>()
    {
        // The lock makes concurrent callers for one type receive the same instance, so no
        // subscriber ends up on an orphaned event.
        lock (_events)
        {
            if (!_events.TryGetValue(typeof(TEvent), out var e))
                _events[typeof(TEvent)] = e = new PubSubEvent<TEvent>();
            return (PubSubEvent<TEvent>)e;
        }
    }
}

public sealed class SubscriptionToken(Action unsubscribe) : IDisposable
{
    private Action? _unsubscribe = unsubscribe;

    /// <summary>
    /// Exchange clears the callback atomically, so a second or concurrent Dispose sees null and the
    /// removal runs at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _unsubscribe, null)?.Invoke();
}

public sealed class PubSubEvent<TEvent>
{
    private readonly List<Subscription> _subscriptions = new();

    /// <summary>
    /// Defaults: delivery on the publishing thread, the handler's target held weakly, and every
    /// payload accepted.
    /// </summary>
    public SubscriptionToken Subscribe(Action<TEvent> action) =>
        Subscribe(action, ThreadOption.PublisherThread, false, _ => true);

    public SubscriptionToken Subscribe(Action<TEvent> action, ThreadOption threadOption, bool keepSubscriberReferenceAlive, Predicate<TEvent> filter)
    {
        // The context is captured only for UIThread; if the subscribing thread has none, Current
        // is null and delivery falls back to the publisher's thread.
        var context = threadOption == ThreadOption.UIThread ? SynchronizationContext.Current : null;
        var subscription = new Subscription(action, keepSubscriberReferenceAlive, filter, context);
        lock (_subscriptions)
            _subscriptions.Add(subscription);
        return new SubscriptionToken(() => Remove(subscription));
    }

    public void Publish(TEvent payload)
    {
        Subscription[] subscriptions;
        // Copying under the lock and invoking outside it lets handlers subscribe, dispose or
        // publish without changing the list being enumerated.
        lock (_subscriptions)
            subscriptions = _subscriptions.ToArray();
        foreach (var subscription in subscriptions)
        {
            var action = subscription.GetAction();
            // Null means the weakly held target was collected, so the subscription is removed
            // instead of called.
            if (action == null)
            {
                Remove(subscription);
                continue;
            }
            if (!subscription.Filter(payload))
                continue;
            // Posts only when the captured context differs from the current one, so a publish
            // already on that context runs synchronously; posted handlers may run after Publish
            // returns.
            if (subscription.Context is { } context && context != SynchronizationContext.Current)
                context.Post(_ => action(payload), null);
            else
                action(payload);
        }
    }

    private void Remove(Subscription subscription)
    {
        lock (_subscriptions)
            _subscriptions.Remove(subscription);
    }

    private sealed class Subscription
    {
        private readonly Action<TEvent>? _strong;
        /// <summary>
        /// With a weak target, only the target object is held and the delegate is rebuilt from
        /// _method on each GetAction.
        /// </summary>
        private readonly WeakReference? _target;
        private readonly MethodInfo _method;

        public Subscription(Action<TEvent> action, bool keepAlive, Predicate<TEvent> filter, SynchronizationContext? context)
        {
            Filter = filter;
            Context = context;
            _method = action.Method;
            // A delegate with no target (a static method) has nothing to hold weakly, so it is
            // kept strongly like a keepAlive subscription.
            if (keepAlive || action.Target == null)
                _strong = action;
            else
                _target = new WeakReference(action.Target);
        }

        public Predicate<TEvent> Filter { get; }
        public SynchronizationContext? Context { get; }

        /// <summary>The subscriber's action, or null once a weakly held subscriber has been collected.</summary>
        public Action<TEvent>? GetAction() =>
            _strong ?? (_target!.Target is { } target ? (Action<TEvent>)_method.CreateDelegate(typeof(Action<TEvent>), target) : null);
    }
}

public static class EventAggregatorServiceCollectionExtensions
{
    public static IServiceCollection AddEventAggregator(this IServiceCollection services)
    {
        // TryAdd leaves an existing IEventAggregator registration in place, so repeated calls keep
        // a single registration.
        services.TryAddSingleton<IEventAggregator, EventAggregator>();
        return services;
    }
}
