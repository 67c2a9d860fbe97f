/*
 * Routes messages to handlers by the generic message type: Subscribe adds a handler to the list
 * kept for that type, Publish calls every handler in it, and Unsubscribe removes one. All three
 * share one dictionary guarded by a single lock. Publish copies the list under the lock and calls
 * handlers outside it, so a handler may subscribe or unsubscribe while being called without
 * deadlocking. An exception from one handler is logged and the remaining handlers still run.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelteMex.Models;
public class EventAggregator : Interfaces.IEventAggregator
{
    /// <summary>
    /// Keyed by the compile-time TMessage, not the runtime type, so handlers subscribed for a base
    /// type receive nothing published as a derived type. Each list holds Action&lt;TMessage&gt;
    /// values stored as object, and the key guarantees the cast in Publish matches.
    /// </summary>
    private readonly Dictionary<Type, List<object>> _subscriptions = new();
    private readonly object _lock = new();
    private readonly ILogger _logger;

    public EventAggregator()
    {
        _logger = Log.ForContext<EventAggregator>();
    }
    public void Publish<TMessage>(TMessage message) where TMessage : Interfaces.IInterConnectionMessage
    {
        if (message == null)
            throw new ArgumentNullException(nameof(message), "Message cannot be null.");

        List<object> handlers = null;
        lock (_lock)
        {
            if (_subscriptions.TryGetValue(typeof(TMessage), out var subscribedHandlers))
            {
                handlers = subscribedHandlers.ToList(); // Copy the list to minimize lock duration
            }
        }

        if (handlers != null)
        {
            foreach (var handler in handlers)
            {
                try
                {
                    ((Action<TMessage>)handler)(message);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error during message dispatch to handler for {Name}", typeof(TMessage).Name);
                }
            }
        }
    }

    public void Subscribe<TMessage>(Action<TMessage> handler) where TMessage : Interfaces.IInterConnectionMessage
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler), "Handler cannot be null.");

        lock (_lock)
        {
            if (!_subscriptions.ContainsKey(typeof(TMessage)))
            {
                _subscriptions[typeof(TMessage)] = new List<object>();
            }
            _subscriptions[typeof(TMessage)].Add(handler);
        }
    }

    public void Unsubscribe<TMessage>(Action<TMessage> handler) where TMessage : Interfaces.IInterConnectionMessage
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler), "Handler cannot be null.");

        lock (_lock)
        {
            if (_subscriptions.TryGetValue(typeof(TMessage), out var handlers))
            {
                // Removes only the first equal delegate, so a handler subscribed twice needs two
                // calls.
                handlers.Remove(handler);
                if (handlers.Count == 0)
                {
                    _subscriptions.Remove(typeof(TMessage));
                }
            }
        }
    }
}
