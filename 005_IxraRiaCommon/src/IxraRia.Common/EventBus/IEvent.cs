namespace IxraRia.Common.EventBus;

/// <summary>
/// Marks a message that can be published through the <see cref="IEventBus"/>.
/// </summary>
public interface IEvent
{
}
