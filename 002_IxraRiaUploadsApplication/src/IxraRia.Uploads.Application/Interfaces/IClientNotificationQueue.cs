namespace IxraRia.Uploads.Application.Interfaces;

/// <summary>
/// Carries only the affected document ids, not the accounts they were enqueued under.
/// </summary>
public sealed class ClientNotificationQueueChangedEventArgs(IReadOnlyCollection<long> documentIds) : EventArgs
{
    public IReadOnlyCollection<long> DocumentIds { get; } = documentIds;
}

public interface IClientNotificationQueue
{
    event EventHandler<ClientNotificationQueueChangedEventArgs>? Changed;

    void Enqueue(long accountId, long documentId);

    /// <summary>
    /// Looks up by document id alone, so Enqueue's account id plays no part here.
    /// </summary>
    bool IsQueued(long documentId);

    // it's called during application exit and it's a HACK to send all pending notification batches before closing the auth stuff
    Task SendAllBeforeClosingAsync();
}
