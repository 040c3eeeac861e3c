namespace IxraRia.Drive.Application.Services.Sync.Outcome;

using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

/// <summary>
/// Decides which queued change may be handed out next, from an ordered stream of heterogeneous file tree events.
/// Thread-safe.
/// </summary>
/// <remarks>
/// Every change is queued under each of its keys, ordered by commit order. A change is reported ready only while it
/// heads every one of its queues, so its predecessors have therefore completed. Reports are bare release tokens with
/// no ordering information. A take that finds nothing is skipped and carries on until the next report.
/// </remarks>
internal sealed class ChangeCoordinator : IDisposable
{
    private static readonly TextInfo NameCase = CultureInfo.InvariantCulture.TextInfo;

    private readonly NewChangeGate _gate;
    /// <summary>
    /// Non-deletions count down from zero and deletions count up, so ascending recency puts the
    /// latest touched non-deleted node first. Touching A, then B, then deleting C gives A = -1, B =
    /// -2 and C = 1, so the order is B, A, C.
    /// </summary>
    private long _frontRecency;
    private long _backRecency;
    private long _arrivals;
    /// <summary>
    /// Counts queued entries that are not in flight. Take lowers it and Return raises it again.
    /// </summary>
    private int _count;

    /// <summary>
    /// Every mutation of the queues, the node book and <see cref="_ready"/> is made under this lock.
    /// The only path that skips it is <see cref="Dispose"/>.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<string, LinkedList<CoordinatedChange>> _queuesByKey = new();
    private readonly SortedSet<CoordinatedChange> _ready = new(ReadyOrder.Instance);
    private readonly Dictionary<Guid, NodeState> _nodes = new();
    /// <summary>
    /// Holds one count per report, not per ready entry. A report can be spent without finding
    /// anything, so extra releases are harmless.
    /// </summary>
    private readonly SemaphoreSlim _readySignal = new(0);

    /// <summary>
    /// Constructor.
    /// </summary>
    public ChangeCoordinator(int failedChangesBeforeHold)
    {
        _gate = new NewChangeGate(failedChangesBeforeHold);
    }

    /// <summary>
    /// Gets the count of queued changes that are not in flight.
    /// </summary>
    public int Count => Volatile.Read(ref _count);

    /// <summary>
    /// Queues a change, and reports it ready at once when it heads every one of its queues.
    /// </summary>
    public void Add(LocalChange change)
    {
        bool isReady;

        lock (_lock)
        {
            var entry = new CoordinatedChange(change, KeysOf(change), _arrivals++, TouchNode(change));

            foreach (var key in entry.Keys)
            {
                Enqueue(key, entry);
            }

            _count++;
            // BlockingKeys is the number of this entry's queues that it does not head.
            isReady = entry.BlockingKeys == 0;

            if (isReady)
            {
                MarkReady(entry);
            }
        }

        if (isReady)
        {
            // Released outside the lock, so a woken taker does not immediately block on the lock.
            _readySignal.Release();
        }
    }

    /// <summary>
    /// Hands out one ready change, most recently touched node first and deletions last. While
    /// <see cref="NewChangeGate"/> admits no new change, only a change that was taken before may be handed out.
    /// </summary>
    public async Task<CoordinatedChange> TakeAsync(CancellationToken cancellationToken)
    {
        for (; ; )
        {
            await _readySignal.WaitAsync(cancellationToken).ConfigureAwait(false);

            lock (_lock)
            {
                CoordinatedChange? entry = NextToTake();

                if (entry == null)
                {
                    // A spent report: nothing was ready when it came, or it was already taken. Come round again.
                    continue;
                }

                // Reads Taken before it is set below, so the gate learns whether this is the
                // entry's first hand-out.
                _gate.OnHandedOut(entry, !entry.Taken);

                // The entry leaves the ready set but stays at the head of its queues until
                // Complete, so its successors remain blocked.
                Unready(entry);

                entry.InFlight = true;
                entry.Taken = true;
                _count--;

                return entry;
            }
        }
    }

    /// <summary>
    /// Completes a taken change: removes it from the head of each of its queues and reports every following change
    /// that now heads all of its queues as ready.
    /// </summary>
    public void Complete(CoordinatedChange entry)
    {
        int released = 0;

        lock (_lock)
        {
            if (!entry.InFlight)
            {
                throw new System.InvalidOperationException("Only a change taken by a consumer can be completed.");
            }

            ThrowUnlessHeadingEveryQueue(entry, "completed");
            entry.InFlight = false;

            foreach (var key in entry.Keys)
            {
                System.Collections.Generic.LinkedList<CoordinatedChange> queue = _queuesByKey[key];
                // Safe because the check above proved the entry heads this queue.
                queue.RemoveFirst();

                if (queue.First == null)
                {
                    // Empty queues are dropped so the key map does not grow with spent keys.
                    _queuesByKey.Remove(key);
                    continue;
                }

                CoordinatedChange next = queue.First.Value;

                // A successor sharing several keys with this entry is decremented once per shared
                // key. It becomes ready only once it heads every one of its queues.
                if (--next.BlockingKeys == 0)
                {
                    MarkReady(next);
                    released++;
                }
            }

            // Only Complete releases the node book. A returned entry is still queued.
            ForgetNodeEntry(entry);

            if (_gate.OnCompleted(entry))
            {
                released++;
            }
        }

        if (released > 0)
        {
            _readySignal.Release(released);
        }
    }

    /// <summary>
    /// Hands a taken change back: it stays at the head of its queues and is reported ready again.
    /// </summary>
    public void Return(CoordinatedChange entry)
    {
        int released;

        lock (_lock)
        {
            if (!entry.InFlight)
            {
                throw new System.InvalidOperationException("Only a change taken by a consumer can be returned.");
            }

            ThrowUnlessHeadingEveryQueue(entry, "returned");
            entry.InFlight = false;
            // The entry keeps Taken, so it can still be handed out while the gate holds new
            // changes.
            _count++;
            MarkReady(entry);

            released = 1;

            if (_gate.OnReturned(entry))
            {
                released++;
            }
        }

        _readySignal.Release(released);
    }

    /// <summary>
    /// Abandons a change taken but withheld from processing, as far as <see cref="NewChangeGate"/> is concerned.
    /// </summary>
    public void Abandon(CoordinatedChange entry)
    {
        bool shouldRelease;

        lock (_lock)
        {
            // Only the gate is updated. The entry's queues, readiness and count stay as they are.
            shouldRelease = _gate.OnCompleted(entry);
        }

        if (shouldRelease)
        {
            _readySignal.Release();
        }
    }

    /// <summary>
    /// Records one failed change, toward counting a trail as broken.
    /// </summary>
    public void CountFailedChange()
    {
        lock (_lock)
        {
            _gate.CountFailedChange();
        }
    }

    /// <summary>
    /// Gives new changes back to the ready order, once a stopping earlier change has resolved.
    /// </summary>
    public void ReleaseNewChanges()
    {
        int ready;

        lock (_lock)
        {
            if (!_gate.Release())
            {
                return;
            }

            ready = _ready.Count;
        }

        if (ready > 0)
        {
            // Reports that arrived during the hold may have been spent on nothing, so one report
            // is reissued for every ready entry.
            _readySignal.Release(ready);
        }
    }

    public void Dispose()
    {
        _readySignal.Dispose();
    }

    internal static (long Sequence, DateTime CommittedAt) CommitOrderOf(LocalChange change) => (change.Sequence, change.CommittedAt);

    private static string[] KeysOf(LocalChange change)
    {
        // All changes to a node share the node key, so at most one of them heads it and only that
        // one can be ready. The set removes duplicate keys, so an entry never queues twice behind
        // itself.
        var keys = new HashSet<string>(StringComparer.Ordinal)
        {
            "node:" + change.LocalId.ToString("N"),
            PlaceKey(change.AccountId, change.CloudParentId, change.Name),
        };

        if (change.CloudId is long cloudId)
        {
            // The prefix keeps a document and a directory with the same cloud ID in separate
            // queues.
            keys.Add((change.IsDocument ? "document:" : "directory:") + cloudId.ToString(CultureInfo.InvariantCulture));
        }

        var isRelocation = change.Type is ChangeTypes.Moved or ChangeTypes.Renamed;
        // Only moves and renames with an old path also lock their old place. An old path ending in
        // a separator gives an empty name and adds no key.
        var oldName = isRelocation && change.OldPath != null ? LastSegment(change.OldPath) : null;

        if (!string.IsNullOrEmpty(oldName))
        {
            // A missing old account or parent falls back to the current one.
            keys.Add(PlaceKey(change.OldAccountId ?? change.AccountId, change.OldParentId ?? change.CloudParentId, oldName));
        }

        return keys.ToArray();
    }

    private static string PlaceKey(long accountId, long parentId, string name) =>
        string.Create(CultureInfo.InvariantCulture, $"place:{accountId}/{parentId}/{NameCase.ToUpper(name)}");

    /// <summary>
    /// With no separator, LastIndexOfAny returns -1, so the whole path is returned. For example,
    /// "a/b\c.txt" gives "c.txt".
    /// </summary>
    private static string LastSegment(string path) => path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);

    private static int CompareCommitOrder(CoordinatedChange left, CoordinatedChange right)
    {
        var order = CommitOrderOf(left.Change).CompareTo(CommitOrderOf(right.Change));
        // Arrival breaks ties, so two distinct entries never compare equal. The SortedSet would
        // silently drop an equal entry.
        return order != 0 ? order : left.Arrival.CompareTo(right.Arrival);
    }

    private void Enqueue(string key, CoordinatedChange entry)
    {
        if (!_queuesByKey.TryGetValue(key, out var queue))
        {
            queue = new LinkedList<CoordinatedChange>();
            _queuesByKey.Add(key, queue);
        }

        // Later-committed changes that have not been taken yet go behind this one.
        var predecessor = queue.Last;

        // The walk stops at a taken entry, so a change already handed out is never put behind a
        // newer one.
        while (predecessor != null && !predecessor.Value.Taken && CompareCommitOrder(predecessor.Value, entry) > 0)
        {
            predecessor = predecessor.Previous;
        }

        if (predecessor != null)
        {
            queue.AddAfter(predecessor, entry);
            // Inserted behind a predecessor, so this queue blocks the entry.
            entry.BlockingKeys++;
        }
        else
        {
            var head = queue.First;

            if (head != null)
            {
                // The entry goes to the front, so the former head now waits on it. Block makes
                // that head unready if this was its only remaining block.
                Block(head.Value);
            }

            queue.AddFirst(entry);
        }
    }

    private void ThrowUnlessHeadingEveryQueue(CoordinatedChange entry, string handedBackAs)
    {
        foreach (var key in entry.Keys)
        {
            if (!_queuesByKey.TryGetValue(key, out var queue) || !ReferenceEquals(queue.First?.Value, entry))
            {
                throw new System.InvalidOperationException($"A change {handedBackAs} while not heading its queue '{key}'.");
            }
        }
    }

    private CoordinatedChange? NextToTake() =>
        _gate.AdmitsNewChange ? _ready.Min : _ready.FirstOrDefault(entry => entry.Taken);

    private void Block(CoordinatedChange entry)
    {
        // The entry leaves the ready set only on its first block, from zero to one.
        if (entry.BlockingKeys++ == 0)
        {
            Unready(entry);
        }
    }

    private NodeState TouchNode(LocalChange change)
    {
        if (!_nodes.TryGetValue(change.LocalId, out var node))
        {
            node = new NodeState();
            _nodes.Add(change.LocalId, node);
        }

        // The ready set is sorted by node recency, so a ready entry leaves it while the recency changes.
        var readyEntry = node.Ready;

        if (readyEntry != null)
        {
            _ready.Remove(readyEntry);
        }

        // The node takes the recency of its latest change. For example, a deletion after an edit
        // moves the node to the back.
        node.Recency = change.Type != ChangeTypes.Deleted ? --_frontRecency : ++_backRecency;
        node.Entries++;

        if (readyEntry != null)
        {
            _ready.Add(readyEntry);
        }

        return node;
    }

    private void ForgetNodeEntry(CoordinatedChange entry)
    {
        if (--entry.Node.Entries == 0)
        {
            // The book is dropped with its last entry. A later change to the node starts a fresh
            // book.
            _nodes.Remove(entry.Change.LocalId);
        }
    }

    private void MarkReady(CoordinatedChange entry)
    {
        _ready.Add(entry);
        // There can be only one, because only the head of the node key can be ready.
        entry.Node.Ready = entry;
    }

    private void Unready(CoordinatedChange entry)
    {
        _ready.Remove(entry);
        entry.Node.Ready = null;
    }

    /// <summary>
    /// Book of one file tree node: its recency in the ready order, its queued changes and its ready change.
    /// </summary>
    internal sealed class NodeState
    {
        public long Recency { get; set; }

        public int Entries { get; set; }

        public CoordinatedChange? Ready { get; set; }
    }

    /// <summary>
    /// A queued change together with its coordination state.
    /// </summary>
    internal sealed class CoordinatedChange
    {
        public CoordinatedChange(LocalChange change, string[] keys, long arrival, NodeState node)
        {
            Change = change;
            Keys = keys;
            Arrival = arrival;
            Node = node;
        }

        public LocalChange Change { get; }

        internal string[] Keys { get; }

        internal long Arrival { get; }

        internal int BlockingKeys { get; set; }

        internal bool InFlight { get; set; }

        internal bool Taken { get; set; }

        internal NodeState Node { get; }

        internal PendingRepeat? PendingRepeat { get; set; }

        internal IDisposable? SyncJob { get; set; }
    }

    /// <summary>
    /// Orders ready changes by node recency, then by commit order.
    /// </summary>
    private sealed class ReadyOrder : IComparer<CoordinatedChange>
    {
        public static readonly ReadyOrder Instance = new();

        public int Compare(CoordinatedChange? left, CoordinatedChange? right)
        {
            if (ReferenceEquals(left, right))
            {
                return 0;
            }

            if (left == null || right == null)
            {
                // Nulls sort first, as the IComparer contract requires.
                return left == null ? -1 : 1;
            }

            var order = left.Node.Recency.CompareTo(right.Node.Recency);
            return order != 0 ? order : CompareCommitOrder(left, right);
        }
    }
}
