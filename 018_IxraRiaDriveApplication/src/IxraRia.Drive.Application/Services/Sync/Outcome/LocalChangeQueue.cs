/*
 * Buffers local changes under one lock until they have been quiet long enough to hand over as a
 * batch. Producers call Enqueue, and the single drain path is TakeAll. TakeAll keeps moving
 * buffered items into its result and waits between passes. It stops once the newest CommittedAt is
 * at least the timeout old, once a release is requested, or once a pass finds nothing new.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// The timeout serves both as the required quiet period and as the delay between drain passes.
/// </summary>
public sealed class LocalChangeQueue(TimeSpan bufferFillingTimeout)
{
    private readonly object _itemsLock = new();
    private readonly List<LocalChange> _items = [];

    private DateTime _bufferingStartedAt;
    private DateTime _bufferingFinishedAt;
    private bool _releaseBufferedRequested;

    public int Count
    {
        get
        {
            lock (_itemsLock)
            {
                return _items.Count;
            }
        }
    }

    public DateTime BufferingStartedAt => _bufferingStartedAt;

    public DateTime BufferingFinishedAt => _bufferingFinishedAt;

    public void Enqueue(LocalChange localChange)
    {
        lock (_itemsLock)
        {
            if (_items.Count == 0)
            {
                // The start time is reset only when a change lands in an empty buffer, so it marks
                // the first item of the current batch.
                _bufferingStartedAt = DateTime.Now;
            }

            _items.Add(localChange);
            _bufferingFinishedAt = DateTime.Now;
        }
    }

    /// <summary>
    /// Waives the buffer filling timeout: the next <see cref="TakeAll"/> releases immediately if
    /// items are buffered. A request made with an empty buffer is discarded (not remembered).
    /// </summary>
    public void ReleaseBuffered()
    {
        lock (_itemsLock)
        {
            if (_items.Count > 0)
            {
                _releaseBufferedRequested = true;
            }
        }
    }

    public async Task<List<LocalChange>> TakeAll(CancellationToken cancellationToken)
    {
        var changesToProcess = new List<LocalChange>();

        // Items enqueued during a delay are added to the same batch on the next pass instead of
        // starting a new one.
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            bool releaseBufferedRequested;

            lock (_itemsLock)
            {
                // On the first pass an empty buffer returns an empty list at once. On later passes
                // it returns the accumulated batch without rechecking the quiet period.
                if (_items.Count == 0)
                {
                    return changesToProcess;
                }

                changesToProcess.AddRange(_items);
                _items.Clear();
                // The flag is read and cleared under the same lock as the drain, so one request
                // releases at most one batch.
                releaseBufferedRequested = _releaseBufferedRequested;
                _releaseBufferedRequested = false;
            }

            if (releaseBufferedRequested || CheckBufferFillingCompleted(changesToProcess))
            {
                break;
            }

            await Task.Delay(bufferFillingTimeout, cancellationToken);
        }

        return changesToProcess;
    }

    private bool CheckBufferFillingCompleted(List<LocalChange> changesToProcess)
    {
        // The list is non-empty here, so Max cannot throw. For example, with a 2 s timeout and a
        // newest commit 1.5 s ago, the result is false and the loop waits 2 s more.
        var latestChange = changesToProcess.Max(x => x.CommittedAt);

        var timeSpan = DateTime.Now - latestChange;

        if (timeSpan < bufferFillingTimeout) return false;

        return true;
    }
}
