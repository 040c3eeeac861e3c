/*
 * Keeps, for each account, a bounded history of the tree watermarks it has been seen at, and for
 * each step between two watermarks the set of directories this device changed in that step.
 * RecordOwnChange claims a directory, RecordForeignChange clears the claims and marks the step as
 * unexplained, and ObserveWatermark closes the step into a TreeMove. IsExplainedWithout then walks
 * the moves from a directory's known watermark to the account's current one. All ledger state is
 * read and written under one lock. Entries older than AttributionLifetime are dropped before every
 * observation and every query.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Exceptions;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.Services.Sync.Income;

public sealed class AccountTreeAttribution : IAccountTreeAttribution
{
    private readonly DirectoryResyncSettings _settings;
    private readonly SyncSuspensionState _suspension;
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Ledgers are created lazily by LedgerFor. One is removed only when IsExplainedWithout finds
    /// it empty after expiry.
    /// </summary>
    private readonly Dictionary<long, AccountLedger> _ledgers = new();
    private readonly object _ledgersLock = new();

    public AccountTreeAttribution(DirectoryResyncSettings settings, SyncSuspensionState suspension)
    {
        _settings = settings;
        _suspension = suspension;
    }

    public void RecordOwnChange(long accountId, long directoryCloudId)
    {
        lock (_ledgersLock)
        {
            // Each claim is stamped so Forget can expire it. Claiming the same directory again
            // refreshes the stamp.
            LedgerFor(accountId).Claimed[directoryCloudId] = Stopwatch.GetTimestamp();
        }
    }

    public void RecordForeignChange(long accountId)
    {
        lock (_ledgersLock)
        {
            var ledger = LedgerFor(accountId);
            // Once a foreign change is seen, this step cannot be explained, so the claims are
            // useless. The stamp makes the next observed move unexplained until it expires.
            ledger.Claimed.Clear();
            ledger.ForeignChangeSeenAtTimestamp = Stopwatch.GetTimestamp();
        }
    }

    public void ObserveWatermark(long accountId, DateTime watermark)
    {
        lock (_ledgersLock)
        {
            var ledger = LedgerFor(accountId);
            // Expiry runs first so that a stale foreign mark or stale moves do not decide this
            // observation.
            ledger.Forget(_settings.AttributionLifetime);
            // If the watermark equals the last recorded one, no move is added, and the claims and
            // foreign mark carry over to the next step.
            if (ledger.Moves.Count > 0 && ledger.Moves[^1].Watermark == watermark) return;

            // A first sighting has nothing to explain it against; a foreign change or a stand-down since the last
            // sighting leaves the move unexplained; otherwise the directories this device changed explain it.
            var isExplainable = ledger.Moves.Count > 0
                                && ledger.ForeignChangeSeenAtTimestamp is null
                                && ledger.ObservedAtStandDownCount == _suspension.StandDownCount;
            // ToHashSet takes a separate copy, so clearing Claimed below does not empty the
            // recorded move.
            var explainedBy = isExplainable ? ledger.Claimed.Keys.ToHashSet() : null;

            ledger.Moves.Add(new TreeMove(watermark, explainedBy, Stopwatch.GetTimestamp()));
            // Resetting the claims, the foreign mark and the stand-down count starts a fresh step
            // for the next watermark.
            ledger.Claimed.Clear();
            ledger.ForeignChangeSeenAtTimestamp = null;
            ledger.ObservedAtStandDownCount = _suspension.StandDownCount;
            // Keeps only the 64 most recent moves.
            ledger.Trim();

            _logger.Trace("Account tree watermark observed", accountId, watermark, explainedBy?.Count);
        }
    }

    /// <summary>
    /// Example: the moves are W1 (first sighting, unexplained), then W2 explained by {5, 7}, then
    /// W3 explained by {7}. For directory 9 known at W1 with current W3, both later moves are
    /// explained without 9, and W3 is reached, so the result is true. For directory 7, W2 contains
    /// 7, so the result is false.
    /// </summary>
    public bool IsExplainedWithout(long accountId, long directoryCloudId, DateTime knownWatermark,
        DateTime currentWatermark)
    {
        if (knownWatermark == currentWatermark) return true;

        lock (_ledgersLock)
        {
            // An unknown account answers false and does not create a ledger.
            if (!_ledgers.TryGetValue(accountId, out var ledger)) return false;

            ledger.Forget(_settings.AttributionLifetime);
            if (ledger.IsEmpty)
            {
                _ledgers.Remove(accountId);
                return false;
            }

            var moveAt = ledger.Moves.FindIndex(move => move.Watermark == knownWatermark);
            // A known watermark that was trimmed, expired or never seen cannot be traced forward,
            // so the answer is false.
            if (moveAt < 0) return false;

            // Every move after the known one must be explained, and none of
            // them by the directory being asked about, up to the move that
            // reached the current watermark.
            var moveExplained = false;
            for (var i = moveAt + 1; i < ledger.Moves.Count; i++)
            {
                var later = ledger.Moves[i];
                if (later.ExplainedBy is null || later.ExplainedBy.Contains(directoryCloudId)) return false;
                if (later.Watermark == currentWatermark)
                {
                    moveExplained = true;
                    break;
                }
            }

            // Stays false when no later move reached the current watermark.
            return moveExplained;
        }
    }

    private AccountLedger LedgerFor(long accountId)
    {
        if (!_ledgers.TryGetValue(accountId, out var ledger))
        {
            ledger = new AccountLedger();
            _ledgers[accountId] = ledger;
        }

        return ledger;
    }

    /// <summary>
    /// A null ExplainedBy marks an unexplained move. ObservedAtTimestamp drives expiry.
    /// </summary>
    private sealed record TreeMove(DateTime Watermark, HashSet<long>? ExplainedBy, long ObservedAtTimestamp);

    private sealed class AccountLedger
    {
        private const int MaxRecordedMoves = 64;

        public List<TreeMove> Moves { get; } = [];
        public Dictionary<long, long> Claimed { get; } = [];
        public long? ForeignChangeSeenAtTimestamp { get; set; }
        public int ObservedAtStandDownCount { get; set; }

        public bool IsEmpty => Moves.Count == 0 && Claimed.Count == 0 && ForeignChangeSeenAtTimestamp is null;

        public void Forget(TimeSpan lifetime)
        {
            // Elapsed time must be strictly greater than the lifetime to expire an entry.
            Moves.RemoveAll(move => Stopwatch.GetElapsedTime(move.ObservedAtTimestamp) > lifetime);

            // The keys are gathered into a list first because the dictionary cannot be modified
            // while it is being enumerated.
            var expiredClaims = Claimed
                .Where(claim => Stopwatch.GetElapsedTime(claim.Value) > lifetime)
                .Select(claim => claim.Key)
                .ToList();
            foreach (var claim in expiredClaims) Claimed.Remove(claim);

            if (ForeignChangeSeenAtTimestamp is { } foreignChangeSeenAtTimestamp &&
                Stopwatch.GetElapsedTime(foreignChangeSeenAtTimestamp) > lifetime)
            {
                ForeignChangeSeenAtTimestamp = null;
            }
        }

        public void Trim()
        {
            // Drops the oldest moves from the front of the list.
            if (Moves.Count > MaxRecordedMoves) Moves.RemoveRange(0, Moves.Count - MaxRecordedMoves);
        }
    }
}
