namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

/// <summary>
/// The base of the handlers that push one kind of document change.
/// </summary>
public abstract class DocumentPushHandler : IPushHandler
{
    public Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default)
    {
        if (!change.IsDocument)
        {
            throw new InvalidOperationException($"Not a document change: {change}.");
        }

        return PushChange(change, cancellationToken);
    }

    protected abstract Task<PushResult> PushChange(LocalChange change, CancellationToken cancellationToken = default);
}
