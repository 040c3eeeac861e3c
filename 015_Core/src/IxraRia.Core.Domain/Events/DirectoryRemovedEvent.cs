/*
 * Event carrying the id of a directory that has been removed.
 */
using IxraRia.Common.EventBus;

namespace IxraRia.Core.Domain.Events;

public class DirectoryRemovedEvent : IEvent
{
    public long Id { get; init; }

    public DirectoryRemovedEvent(long id) => Id = id;
}
