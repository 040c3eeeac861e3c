namespace IxraRia.Drive.Application.Services.Sync;

using System.ComponentModel;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Shared suspension flags observed by the income sync loop (its cloud polls), the firewalled change sender
/// (the drain of the local change queue) and the sync scheduler (admission of queued local changes). <see cref="IsPaused"/>
/// models the user intention: no sync at all. Disk-full backoff is a per-account episode: once a change send needs free
/// disk space, local admission, new cloud polling and overdue wakeups stop until space is seen again. Content writes and a successful local
/// write can both report that the episode ended; a cloud poll and an explicit user retry do not.
/// Thread-safe.
/// </summary>
[Localizable(isLocalizable: false)]
public sealed class SyncSuspensionState
{
    /// <summary>
    /// A disk-full episode keeps new local admission and cloud polls suspended.
    /// </summary>
    private static readonly TimeSpan DiskFullBackoff = TimeSpan.FromMinutes(10);

    private readonly TimeProvider _timeProvider;
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _diskFullLock = new();
    private DateTimeOffset _diskFullBackoffUntil = DateTimeOffset.MinValue;
    private bool _isDiskFullEpisodeActive;
    /// <summary>
    /// Volatile because the flag is read without a lock by the income loop, the sender and the
    /// scheduler.
    /// </summary>
    private volatile bool _isPaused;
    private int _standDowns;

    /// <summary>Constructor.</summary>
    public SyncSuspensionState(TimeProvider timeProvider) => _timeProvider = timeProvider;

    /// <summary>Gets or sets a value indicating whether the user intentionally stopped the sync.</summary>
    public bool IsPaused
    {
        get => _isPaused;
        set
        {
            // Only a transition from running to paused is a stand-down. Setting the flag repeatedly - the sync task
            // reasserts a user pause on every restart - never counts again.
            if (value && !_isPaused)
            {
                // Counted only on the transition into paused. Unpausing does not lower the count.
                Interlocked.Increment(ref _standDowns);
            }

            _isPaused = value;
        }
    }

    /// <summary>Gets the number of times the sync stands down, because the user paused it or its disk fills up.</summary>
    public int StandDownCount => Volatile.Read(ref _standDowns);

    /// <summary>
    /// Gets a value indicating whether sync may admit a local change or make a new cloud observation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Local aggregation keeps a queue, graph edges, connections and SQLite history that only its own consumer may free.
    /// Refusing admission lets the ordered change producer back-pressure instead of discarding committed history. Cloud
    /// polls stop for the same full-disk episode so a lease response cannot be consumed only for safekeeping to fail on
    /// disk space.
    /// </para>
    /// </remarks>
    public bool IsSuspended => IsPaused || IsDiskFullBackoffActive();

    /// <summary>
    /// Gets a value indicating whether cloud polling is suspended by a disk-full backoff.
    /// </summary>
    public bool IsFetchingSuspended => IsDiskFullBackoffActive();

    /// <summary>
    /// Opens a per-account episode and renews its backoff so the send loop stops changing disk state and may poll again
    /// after the cool-down. A repeated full-disk result inside the episode refreshes the deadline only.
    /// </summary>
    public void SuspendOnDiskFull(Exception exception, object? context)
    {
        lock (_diskFullLock)
        {
            // Each report pushes the deadline ten minutes past the latest report. Reports at
            // minute 0 and minute 4 suspend until minute 14.
            _diskFullBackoffUntil = _timeProvider.GetUtcNow() + DiskFullBackoff;

            if (_isDiskFullEpisodeActive)
            {
                _logger.Warn("Sync still suspended: disk is full.", context);
                return;
            }

            _isDiskFullEpisodeActive = true;
            // A stand-down is counted once per episode, not once per full-disk report.
            Interlocked.Increment(ref _standDowns);
            _logger.Warn(exception, "Sync suspended: disk is full.", DiskFullBackoff, context);
        }
    }

    /// <summary>
    /// Reports that local disk space is available again, for example after a content write, and immediately clears the
    /// per-account episode.
    /// </summary>
    public void ReportContentWritten()
    {
        // Outside an episode, nothing is cleared or logged.
        if (!_isDiskFullEpisodeActive)
        {
            return;
        }

        ClearDiskFull();
        _logger.Info("Sync recovered after disk-full suspension.");
    }

    /// <summary>
    /// Clears the per-account episode right away on another observation of free disk space - the change sender resuming
    /// after a successful change.
    /// </summary>
    public void ClearDiskFull()
    {
        lock (_diskFullLock)
        {
            // MinValue makes the deadline comparison false at once, so suspension ends
            // immediately.
            _diskFullBackoffUntil = DateTimeOffset.MinValue;
            _isDiskFullEpisodeActive = false;
        }
    }

    private bool IsDiskFullBackoffActive()
    {
        lock (_diskFullLock)
        {
            // Only the deadline decides suspension. Once it passes without renewal, suspension
            // lifts while the episode flag stays set. A later full-disk report then only renews
            // the deadline and counts no new stand-down.
            return _timeProvider.GetUtcNow() < _diskFullBackoffUntil;
        }
    }
}
