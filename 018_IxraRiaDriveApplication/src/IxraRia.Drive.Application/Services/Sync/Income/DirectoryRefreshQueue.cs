/*
 * Holds directories waiting for a refresh in two lanes: enumerated work in a stack that is served
 * first and newest first, and healing work in a FIFO queue. The _queued map records each
 * directory's live lane. The stack and queue can hold stale entries, which TakeIfLive discards as
 * they surface. Every accepted enqueue releases one semaphore permit, so a permit can belong to a
 * stale entry, and then TryDequeue returns false. All state is guarded by one lock.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income;

internal sealed class DirectoryRefreshQueue : IDisposable
{
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _duplicateWindow;
    private readonly object _lock = new();
    private readonly Stack<DirectoryNode> _enumerated = new();
    private readonly Queue<DirectoryNode> _healing = new();
    private readonly Dictionary<Guid, RefreshLane> _queued = new();
    /// <summary>
    /// Stamps stay after dequeue so the duplicate window keeps working, until Forget prunes them.
    /// </summary>
    private readonly Dictionary<Guid, long> _lastQueuedAtTimestamp = new();
    // One permit per queued directory. The pump waits for a permit instead of
    // polling on a timer, so an empty queue costs nothing and a directory
    // queued while the pump was idle is picked up as soon as it is enqueued.
    private readonly SemaphoreSlim _pending = new(0);
    private bool _disposed;

    public DirectoryRefreshQueue(TimeProvider timeProvider, TimeSpan duplicateWindow)
    {
        _timeProvider = timeProvider;
        _duplicateWindow = duplicateWindow;
    }

    /// <summary>
    /// Healing never replaces a queued entry. An enumerated request over a queued healing entry
    /// switches the lane and leaves the old healing entry stale. Example with a 5 s window: a
    /// directory queued as enumerated at t=0 is refused at t=3 but pushed again at t=7, and
    /// whichever stack entry is popped first takes it.
    /// </summary>
    public bool TryEnqueue(DirectoryNode directory, RefreshLane lane)
    {
        var directoryLocalId = directory.LocalId;
        lock (_lock)
        {
            // After disposal every enqueue is refused.
            if (_disposed) return false;

            if (_queued.TryGetValue(directoryLocalId, out var queuedLane))
            {
                // Healing work never displaces work already queued.
                if (lane == RefreshLane.Healing) return false;
                if (queuedLane == RefreshLane.Enumerated
                    && _lastQueuedAtTimestamp.TryGetValue(directoryLocalId, out var queuedAtTimestamp)
                    && _timeProvider.GetElapsedTime(queuedAtTimestamp) < _duplicateWindow)
                {
                    return false;
                }
            }

            _queued[directoryLocalId] = lane;
            _lastQueuedAtTimestamp[directoryLocalId] = _timeProvider.GetTimestamp();
            if (lane == RefreshLane.Enumerated) _enumerated.Push(directory); else _healing.Enqueue(directory);
            _pending.Release();
            return true;
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken)
    {
        return _pending.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// The enumerated lane is drained completely before any healing entry is considered. Stale
    /// candidates are popped and discarded on the way.
    /// </summary>
    public bool TryDequeue([NotNullWhen(true)] out DirectoryNode? directory, out RefreshLane lane)
    {
        lock (_lock)
        {
            while (_enumerated.TryPop(out var enumeratedCandidate))
            {
                if (TakeIfLive(enumeratedCandidate, RefreshLane.Enumerated))
                {
                    directory = enumeratedCandidate;
                    lane = RefreshLane.Enumerated;
                    return true;
                }
            }

            while (_healing.TryDequeue(out var healingCandidate))
            {
                if (TakeIfLive(healingCandidate, RefreshLane.Healing))
                {
                    directory = healingCandidate;
                    lane = RefreshLane.Healing;
                    return true;
                }
            }
        }

        directory = null;
        // The lane value is meaningless when the result is false.
        lane = RefreshLane.Enumerated;
        return false;
    }

    public void Forget(Func<Guid, bool> isStillInTheTree)
    {
        lock (_lock)
        {
            // Only directories that are not queued: a queued directory's stamp
            // is what keeps it from entering the queue twice.
            foreach (var localId in _lastQueuedAtTimestamp.Keys.ToList())
            {
                // Drops stamps only for directories that are neither queued nor still in the tree.
                if (!_queued.ContainsKey(localId) && !isStillInTheTree(localId))
                    _lastQueuedAtTimestamp.Remove(localId);
            }
        }
    }

    /// <summary>
    /// Sets the flag and releases one permit under the lock, then disposes the semaphore outside
    /// it.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            _pending.Release();
        }

        _pending.Dispose();
    }

    private bool TakeIfLive(DirectoryNode candidate, RefreshLane lane)
    {
        // A candidate is stale when its id is no longer queued or was re-queued in the other lane.
        if (!_queued.TryGetValue(candidate.LocalId, out var candidateLane) || candidateLane != lane) return false;

        _queued.Remove(candidate.LocalId);
        return true;
    }
}
