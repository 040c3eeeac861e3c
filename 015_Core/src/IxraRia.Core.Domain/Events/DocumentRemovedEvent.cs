/*
 * Event carrying the id of a document that has been removed.
 */
using IxraRia.Common.EventBus;

namespace IxraRia.Core.Domain.Events;

public class DocumentRemovedEvent : IEvent
{
    public long Id { get; init; }

    public DocumentRemovedEvent(long id) => Id = id;
}
