using IxraRia.Common.EventBus;

namespace IxraRia.Application.Events;

/// <summary>
/// Asks the subscribers for the work they still have to finish: each adds its task to
/// <see cref="FlushTasks"/> while the event is published synchronously, and the publisher waits for them.
/// </summary>
public abstract class FlushRequestedEvent : IEvent
{
    public List<Task> FlushTasks { get; } = [];
}

/// <summary>
/// Published by the shutdown coordinator before the started services are stopped.
/// </summary>
public sealed class ShutdownFlushRequestedEvent : FlushRequestedEvent;

/// <summary>
/// Published by the login service before the session ends.
/// </summary>
public sealed class LogOutFlushRequestedEvent : FlushRequestedEvent;
