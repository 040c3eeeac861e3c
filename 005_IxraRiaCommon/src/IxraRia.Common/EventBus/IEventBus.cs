using System;

namespace IxraRia.Common.EventBus;

public interface IEventBus
{
    /// <summary>
    /// Will subscribe using weak event pattern. Needs to be explicitly Unsubscribed.
    /// </summary>
    void Subscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent;

    /// <summary>
    /// Will subscribe using listener pattern
    /// </summary>
    /// <returns>Disposable with subscription.</returns>
    IDisposable SubscribeListener<TEvent>(Action<TEvent> handler) where TEvent : IEvent;
    /// <summary>
    /// Pairs with Subscribe; a SubscribeListener subscription ends when its returned handle is
    /// disposed.
    /// </summary>
    void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : IEvent;
    void Publish<TEvent>(TEvent ev) where TEvent : IEvent;
    void PublishSync<TEvent>(TEvent ev) where TEvent : IEvent;

}
