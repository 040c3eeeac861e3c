using IxraRia.Common.EventBus;

namespace IxraRia.Application.Events;

/// <summary>
/// The user asked to quit the application (settings, window, RPC).
/// </summary>
public sealed class QuitAppEvent : IEvent;

/// <summary>
/// The shutdown chain is to start; the shutdown coordinator runs it once.
/// </summary>
public sealed class ShutdownStartedEvent : IEvent;

/// <summary>
/// The shutdown chain has finished (or gave up); the process may exit.
/// </summary>
public sealed class ShutdownCompletedEvent : IEvent;
