using IxraRia.Common.EventBus;

namespace IxraRia.Application.Events;

/// <summary>
/// A request to the backend got an answer (<paramref name="IsReachable"/>) or none.
/// </summary>
public sealed record ServerReachabilityReportedEvent(bool IsReachable) : IEvent;
