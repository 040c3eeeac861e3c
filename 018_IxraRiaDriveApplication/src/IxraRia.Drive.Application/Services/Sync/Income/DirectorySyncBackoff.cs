using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// The cloud hold-back implementation of <see cref="IDirectorySyncBackoff"/>. Each parked
/// <see cref="DirectoryNode"/> gets a timestamped hold that <see cref="IsHeldBack"/> checks for expiry. When a hold has run
/// its length, it is cleared lazily and the directory can be picked again. Holds are keyed by the directory's local id,
/// so there is no manual prune: a gone directory simply never matches and its hold stays inert. Thread-safe.
/// </summary>
public class DirectorySyncBackoff : IDirectorySyncBackoff
{
    /// <summary>
    /// How long a transiently held-back directory waits before the cloud picks it again. Thirty
    /// seconds absorbs a cloud eventual-consistency window and an indexed-then-unindexed error,
    /// then lets a genuinely transient failure recover. The other hold-back caller is a
    /// <em>refused</em> USER_ACTION directory - a guard rejection or a compound-move refusal, with
    /// a real first-class reason - and holds it for <see cref="RefusalInterval"/> instead: a
    /// refusal is stable, so a longer-lived signal is applied and the cloud stops picking the
    /// directory again from every detector and the round trip. Either way the hold bounds a
    /// recognised transient failure; it is deliberately not a blanket ban.
    /// </summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long a <em>refused</em> USER_ACTION directory waits before the cloud tries again. A
    /// refusal - a guard rejection, a compound-move refusal - is stable, so a longer-lived signal
    /// is applied than a transient failure's: an hour is long enough that the cloud stops
    /// re-detecting the still-divergent directory every tick, yet short enough to eventually
    /// re-attempt once the underlying condition has been corrected. A transient failure keeps the
    /// short <see cref="RetryInterval"/> - it is expected to clear soon.
    /// </summary>
    public static readonly TimeSpan RefusalInterval = TimeSpan.FromHours(1);

    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    private readonly TimeProvider _timeProvider;
    private readonly ConcurrentDictionary<Guid, Hold> _holds;

    /// <param name="timeProvider">
    /// The clock the holds are timed against - <see cref="TimeProvider.System"/> in
    /// production and a test clock under test, so holds expire deterministically.
    /// </param>
    public DirectorySyncBackoff(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
        _holds = new ConcurrentDictionary<Guid, Hold>();
    }

    /// <inheritdoc/>
    public bool IsHeldBack(DirectoryNode directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        if (!_holds.TryGetValue(directory.LocalId, out Hold hold))
        {
            return false;
        }

        if (!IsOver(hold))
        {
            return true;
        }

        // Removes only if the stored hold still equals the one read, so a fresh hold written by
        // another thread since the read is kept. Hold is a record struct, so all three fields must
        // match.
        _holds.TryRemove(new KeyValuePair<Guid, Hold>(directory.LocalId, hold)); // expired: clear and let it be picked again.
        return false;
    }

    /// <inheritdoc/>
    public void HoldBack(DirectoryNode directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        // The indexer overwrites whatever hold is stored, including a running refusal or push
        // hold, and restarts the timer from now.
        _holds[directory.LocalId] = new Hold(_timeProvider.GetTimestamp(), RetryInterval, ForPush: false);
    }

    /// <inheritdoc/>
    public void Refuse(DirectoryNode directory)
    {
        // A longer-lived hold (an hour) - the guard's refusal is deterministic, so it is applied
        // much stronger than a transient hold-back, until the cloud re-attempts.
        _holds[directory.LocalId] = new Hold(_timeProvider.GetTimestamp(), RefusalInterval, ForPush: false);
    }

    /// <inheritdoc/>
    public void Release(DirectoryNode directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        // Clears either kind of hold. It does nothing if none is stored.
        _holds.TryRemove(directory.LocalId, out _);
    }

    /// <inheritdoc/>
    public void HoldBackForPush(DirectoryNode directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        // A pull-protecting hold for an upload that cannot proceed yet. It must not displace a live pull-failure
        // hold: that one stands and keeps its expiry. An expired hold or an earlier push hold takes a fresh one.
        Hold pushHold = new(_timeProvider.GetTimestamp(), RetryInterval, ForPush: true);

        // The update delegate can run more than once under contention, so it only chooses between
        // two values and has no side effects. With no stored hold, the push hold is added
        // directly.
        _holds.AddOrUpdate(directory.LocalId, pushHold, (_, running) => !running.ForPush && !IsOver(running) ? running : pushHold);
    }

    /// <inheritdoc/>
    public void ReleaseHeldForPush(DirectoryNode directory)
    {
        ArgumentNullException.ThrowIfNull(directory);

        // Clears only a push hold - a pull-failure hold is never this method's to release.
        if (_holds.TryGetValue(directory.LocalId, out Hold hold) && hold.ForPush)
        {
            // The same conditional removal: if a pull-failure hold replaced the push hold after
            // the check, it does not match and stays.
            _holds.TryRemove(new KeyValuePair<Guid, Hold>(directory.LocalId, hold));
        }
    }

    /// <summary>
    /// This measures elapsed time from a TimeProvider timestamp, not wall-clock time, so changing
    /// the system clock does not move an expiry. The comparison is &gt;=, so a 30-second hold
    /// counts as over exactly 30 seconds after it started.
    /// </summary>
    private bool IsOver(Hold hold) => _timeProvider.GetElapsedTime(hold.StartedAtTimestamp) >= hold.Length;

    /// <summary>One directory's hold: when it started, how long it runs, and whether it guards a pending local push.</summary>
    private readonly record struct Hold(long StartedAtTimestamp, TimeSpan Length, bool ForPush);
}
