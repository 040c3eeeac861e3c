using System.Collections.Concurrent;
using System.Threading.Channels;
using IxraRia.Common.Logging;

namespace IxraRia.Common.EventBus
{
    /// <summary>
    /// Handlers are keyed by the exact runtime type of the event. A derived event does not reach
    /// handlers subscribed to its base type or interface.
    /// </summary>
    public sealed class EventBus : IEventBus
    {
        private readonly ConcurrentDictionary<Type, List<HandlerInfo>> _eventHandlers = new();
        private readonly ILogger _logger = LogManager.GetLogger();
        /// <summary>
        /// Only DispatchEventsAsync reads. Being unbounded, Publish never blocks, but the queue can
        /// grow while handlers are slow.
        /// </summary>
        private readonly Channel<IEvent> _eventQueue = Channel.CreateUnbounded<IEvent>(new UnboundedChannelOptions
        {
            SingleReader = true
        });

        public EventBus()
        {
            // Runs until Dispose completes the writer and the queued events are drained.
            _ = Task.Run(DispatchEventsAsync);
        }

        public void Subscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent
        {
            var eventType = typeof(TEvent);

            var info = new HandlerInfo
            {
                OriginalRef = handler /// can be passed to Unsubscribe to identify the delegate
                , WrappedRef = ev => handler((TEvent)ev) /// called with events
            };

            // Each handler list is mutated and copied only under a lock on the list itself.
            _eventHandlers.AddOrUpdate(eventType
                , _ => [info]
                , (_, list) =>
                {
                    lock (list)
                    {
                        // Subscribing the same delegate twice adds two entries, so it runs twice
                        // per event until unsubscribed twice.
                        list.Add(info);
                    }

                    return list;
                });
        }

        /// <summary>
        /// Synchronously subscribes <paramref name="handler"/> and returns a disposable handle that
        /// unsubscribes it. Using a handle instead of exposing <see cref="Unsubscribe{TEvent}"/> lets each
        /// consumer own its subscription without needing shared references to the handler delegate.
        /// </summary>
        public IDisposable SubscribeListener<TEvent>(Action<TEvent> handler) where TEvent : IEvent
        {
            Subscribe(handler);

            return new Unsubscriber<TEvent>(this, handler);
        }

        public void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent
        {
            var eventType = typeof(TEvent);

            if (!_eventHandlers.TryGetValue(eventType, out var list))
            {
                return;
            }

            lock (list)
            {
                // Matches by delegate equality (same target and method), and removes only the
                // first match.
                var info = list.FirstOrDefault(h => h.OriginalRef.Equals(handler));

                if (info is not null)
                {
                    list.Remove(info);
                }
            }
        }

        public void Publish<TEvent>(TEvent ev) where TEvent : IEvent
        {
            // On an unbounded channel, TryWrite fails only after Dispose has completed the writer.
            if (!_eventQueue.Writer.TryWrite(ev))
            {
                // Writer completed by Dispose: an app-shutdown race, so drop.
                var eventType = ev.GetType().Name;

                _logger.Warn("Event bus is disposed; event dropped", eventType);
            }
        }

        public void PublishSync<TEvent>(TEvent ev) where TEvent : IEvent
        {
            // Runs on the caller's thread and skips the queue. It can overtake events queued
            // earlier and still works after Dispose.
            InvokeHandlers(ev);
        }

        public void Dispose()
        {
            // Does not wait. The dispatch loop delivers what is already queued, then exits.
            _eventQueue.Writer.TryComplete();
        }

        private async Task DispatchEventsAsync()
        {
            try
            {
                await foreach (var ev in _eventQueue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    try
                    {
                        InvokeHandlers(ev);
                    }
                    catch (Exception ex)
                    {
                        var eventType = ev.GetType().Name;

                        _logger.Fatal(ex, "Event dispatch failed; event dropped", eventType);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Fatal(ex, "Event dispatch loop crashed; async event delivery stopped");
            }
        }

        private void InvokeHandlers(IEvent ev)
        {
            if (!_eventHandlers.TryGetValue(ev.GetType(), out var list))
            {
                return;
            }

            HandlerInfo[] handlers;

            lock (list)
            {
                // A snapshot lets handlers subscribe or unsubscribe during dispatch. A handler
                // removed mid-dispatch may still be called once.
                handlers = [.. list];
            }

            foreach (var handler in handlers)
            {
                try
                {
                    // One handler's exception is logged and the remaining handlers still run.
                    handler.WrappedRef(ev);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while publishing event", ev);
                }
            }
        }

        /// <summary>
        /// Pairs an event-typed Action with its non-generic counterpart so the event bus can both store
        /// the delegate (for unsubscribe) and invoke it with the right event type (for dispatch).
        /// </summary>
        private sealed class HandlerInfo
        {
            /// <summary>The delegate the caller passed to Subscribe (member of EventBus); the only reliable
            /// way to identify a specific delegate when unsubscribing.</summary>
            public required Delegate OriginalRef { get; init; }

            /// <summary>Dispatch adapter that casts the incoming IEvent to the concrete event type before
            /// calling OriginalRef.</summary>
            public required Action<IEvent> WrappedRef { get; init; }
        }

        private sealed class Unsubscriber<TEvent>(IEventBus eventBus, Action<TEvent> handler) : IDisposable where TEvent : IEvent
        {
            public void Dispose()
            {
                eventBus.Unsubscribe(handler);
            }
        }
    }
}
