namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Event data for a change the server took: the change as it was handed over, the change as it was pushed (a
/// replacement may differ from it) and the server's answer.
/// </summary>
public sealed class ChangeSyncedEventArgs : EventArgs
{
    public ChangeSyncedEventArgs(LocalChange originChange, LocalChange processedChange, PushResult result)
    {
        OriginChange = originChange ?? throw new ArgumentNullException(nameof(originChange));
        ProcessedChange = processedChange ?? throw new ArgumentNullException(nameof(processedChange));
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public LocalChange OriginChange { get; }

    public LocalChange ProcessedChange { get; }

    public PushResult Result { get; }
}
