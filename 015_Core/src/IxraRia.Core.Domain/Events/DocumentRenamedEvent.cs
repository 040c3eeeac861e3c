/*
 * Event recording a document's new name and optional new description, with its account and
 * nullable parent directory.
 */
using IxraRia.Common.EventBus;

namespace IxraRia.Core.Domain.Events;

public class DocumentRenamedEvent : IEvent
{
    public long AccountId { get; init; }
    public long? ParentDirectoryId { get; init; }
    public long DocumentId { get; init; }
    /// <summary>
    /// Holds the constructor's newName argument.
    /// </summary>
    public string NewNewName { get; init; }
    public string? NewDescription { get; init; }

    /// <summary>
    /// When newDescription is omitted, NewDescription stays null.
    /// </summary>
    public DocumentRenamedEvent(long accountId, long? parentDirectoryId, long documentId, string newName, string? newDescription = null)
    {
        AccountId = accountId;
        ParentDirectoryId = parentDirectoryId;
        DocumentId = documentId;
        NewNewName = newName;
        NewDescription = newDescription;
    }
}
