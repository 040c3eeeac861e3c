using IxraRia.Application.ApplicationState;
using IxraRia.Common.EventBus;

namespace IxraRia.Application.Events;

/// <summary>
/// The application initializer moved to a new state, or stopped in one with an error.
/// </summary>
public sealed class ApplicationInitProgressEvent(ApplicationInitStateInfo newState) : IEvent
{
    public ApplicationInitStateInfo NewState { get; } = newState;
}
