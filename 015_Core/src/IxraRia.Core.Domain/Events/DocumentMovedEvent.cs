/*
 * Event recording that a document in an account moved under a parent, whose id may be null.
 */
using IxraRia.Common.EventBus;

namespace IxraRia.Core.Domain.Events;

public class DocumentMovedEvent : IEvent
{
    public long AccountId { get; init; }
    public long? ParentId { get; init; }
    public long DocumentId { get; init; }

    public DocumentMovedEvent(long accountId, long? parentId, long documentId)
    {
        AccountId = accountId;
        ParentId = parentId;
        DocumentId = documentId;
    }
}
