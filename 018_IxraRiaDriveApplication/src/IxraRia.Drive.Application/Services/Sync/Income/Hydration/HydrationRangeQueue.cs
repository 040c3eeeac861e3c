/*
 * Decides which blocks of one file's content to fetch next, guarding a ContentBlockMap and an
 * in-flight set under one lock. A caller takes a range with TryTakeNext, then calls Complete on
 * success, so the blocks are marked received, or Release on failure, so they can be handed out
 * again; doing neither leaves them in flight. The choice order is spans queued by RequestRange,
 * then the first and the last block singly, then the lowest free run from block 0. A range never
 * contains received or in-flight blocks, so concurrent takers get disjoint work.
 */
using System.ComponentModel;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

// Per-file queue manager.
[Localizable(false)]
public sealed class HydrationRangeQueue
{
    private readonly ContentBlockMap _blockMap;
    private readonly object _lock = new();
    private readonly List<RequestedSpan> _requests = [];
    /// <summary>
    /// Blocks handed out by TryTakeNext but not yet completed or released; every later range skips
    /// them.
    /// </summary>
    private readonly HashSet<int> _blocksInFlight = [];

    public HydrationRangeQueue(ContentBlockMap blockMap)
    {
        ArgumentNullException.ThrowIfNull(blockMap);
        _blockMap = blockMap;
    }

    public int BlockSize => _blockMap.BlockSize;
    public long ContentSize => _blockMap.ContentSize;

    public bool IsComplete
    {
        get { lock (_lock) return _blockMap.IsComplete; }
    }

    public bool Covers(long offset, long length)
    {
        lock (_lock)
            return _blockMap.Covers(offset, length);
    }

    // Read-priority contract: a requested read becomes a band that takes priority over in-order
    // background fill, rounded out to whole blocks.
    public void RequestRange(long offset, long length)
    {
        lock (_lock)
        {
            var (firstBlock, lastBlock) = _blockMap.BlockSpan(offset, length);
            // An empty span, or one already fully received, is never queued.
            if (firstBlock > lastBlock || IsSpanOnDisk(firstBlock, lastBlock))
                return;

            // Only exact duplicates are skipped; overlapping but different spans are both kept and
            // served in insertion order.
            if (_requests.Any(request => request.FirstBlock == firstBlock && request.LastBlock == lastBlock))
                return;

            _requests.Add(new RequestedSpan(firstBlock, lastBlock));
        }
    }

    public bool TryTakeNext(int maxBlocks, out HydrationBlockRange range)
    {
        if (maxBlocks <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBlocks));

        lock (_lock)
        {
            // Requests already fully on disk are pruned first, so they can never yield work.
            DropSatisfiedRequests();

            var next = TakeRequested(maxBlocks)
                ?? TakeHeadOrTail()
                ?? TakeSequential(maxBlocks);

            if (next is null)
            {
                range = default;
                return false;
            }

            range = next.Value;
            // The whole range is marked in flight under the same lock, so no second caller can
            // take any of these blocks.
            for (var block = range.FirstBlock; block <= range.LastBlock; block++)
                _blocksInFlight.Add(block);

            return true;
        }
    }

    public void Complete(HydrationBlockRange range)
    {
        lock (_lock)
        {
            for (var block = range.FirstBlock; block <= range.LastBlock; block++)
            {
                _blockMap.MarkReceived(block);
                _blocksInFlight.Remove(block);
            }

            DropSatisfiedRequests();
        }
    }

    public void Release(HydrationBlockRange range)
    {
        lock (_lock)
        {
            for (var block = range.FirstBlock; block <= range.LastBlock; block++)
                _blocksInFlight.Remove(block);
        }
    }

    void DropSatisfiedRequests() =>
        _requests.RemoveAll(request => IsSpanOnDisk(request.FirstBlock, request.LastBlock));

    bool IsSpanOnDisk(int firstBlock, int lastBlock)
    {
        for (var block = firstBlock; block <= lastBlock; block++)
        {
            if (!_blockMap.IsReceived(block))
                return false;
        }

        return true;
    }

    // Read-priority work: a run from a band queued for read, wherever that band started.
    HydrationBlockRange? TakeRequested(int maxBlocks)
    {
        // Requests are tried in insertion order; a band whose missing blocks are all in flight is
        // passed over for the next.
        foreach (var request in _requests)
        {
            var taken = TakeRunFrom(request.FirstBlock, request.LastBlock, maxBlocks, HydrationPriority.Requested);
            if (taken is not null)
                return taken;
        }

        return null;
    }

    HydrationBlockRange? TakeHeadOrTail()
    {
        // Content with no blocks has no head or tail to fetch.
        if (_blockMap.BlockCount == 0)
            return null;

        return TakeSingleBlock(_blockMap.FirstBlockIndex) ?? TakeSingleBlock(_blockMap.LastBlockIndex);
    }

    HydrationBlockRange? TakeSingleBlock(int blockIndex)
    {
        if (_blockMap.IsReceived(blockIndex) || _blocksInFlight.Contains(blockIndex))
            return null;

        return new HydrationBlockRange(blockIndex, blockIndex, HydrationPriority.HeadTail);
    }

    /// <summary>
    /// The scan restarts at block 0 every time, so it returns the lowest free run, not a
    /// continuation of the last range.
    /// </summary>
    HydrationBlockRange? TakeSequential(int maxBlocks) =>
        TakeRunFrom(0, _blockMap.BlockCount - 1, maxBlocks, HydrationPriority.Sequential);

    HydrationBlockRange? TakeRunFrom(int firstBlock, int lastBlock, int maxBlocks, HydrationPriority priority)
    {
        // Example: blocks 0..9, maxBlocks 4, block 0 received and block 2 in flight: start skips
        // 0, the run from 1 stops before 2, giving 1..1; had block 2 been free, the result would
        // be 1..4.
        for (var start = firstBlock; start <= lastBlock; start++)
        {
            if (_blockMap.IsReceived(start) || _blocksInFlight.Contains(start))
                continue;

            var end = start;
            // end - start + 1 keeps the run inside maxBlocks without recounting from start each step.
            while (end < lastBlock
                && end - start + 1 < maxBlocks
                && !_blockMap.IsReceived(end + 1)
                && !_blocksInFlight.Contains(end + 1))
            {
                end++;
            }

            return new HydrationBlockRange(start, end, priority);
        }

        return null;
    }

    readonly record struct RequestedSpan(int FirstBlock, int LastBlock);
}
