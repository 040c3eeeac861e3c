using System;
using System.IO;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using IxraRia.Common.IO;
using IxraRia.Common.RepeatPolicies;
using IOException = System.IO.IOException;

namespace IxraRia.Common.Logging;

/// <summary>
///     Saves the local counts of <see cref="SentryEventThrottle" />, so that a restart keeps the counts.
/// </summary>
/// <remarks>
///     Writes normally happen in a background task, so the logging path doesn't wait for them; a flush, as done for
///     fatal events and at process exit, writes at once. A change that arrives while a write is running marks the
///     state for one more write. The state is written atomically, and a failed write is tried again after a growing
///     pause.
/// </remarks>
internal sealed class SentryThrottleStateSaver : IDisposable
{
    private readonly string _statePath;
    private readonly ISentryThrottleSnapshotSource _source;
    private readonly SentryThrottleOptions _options;
    private readonly IRepeatPolicy _retryPolicy;
    private readonly TimeProvider _timeProvider;
    private readonly object _writeLock = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Capacity one with DropWrite: wake-ups arriving while one is pending merge into it, so a
    /// burst of events leads to one write.
    /// </summary>
    private readonly Channel<bool> _wakeUps = Channel.CreateBounded<bool>( new BoundedChannelOptions( 1 )
    {
        FullMode = BoundedChannelFullMode.DropWrite, SingleReader = true
    } );

    /// <summary>
    /// 1 when the state changed since the last snapshot.
    /// </summary>
    private int _changed;
    private int _failedWritesInARow;
    /// <summary>
    /// Keeps Dispose from running twice.
    /// </summary>
    private int _disposed;

    public SentryThrottleStateSaver( string statePath, ISentryThrottleSnapshotSource source,
        SentryThrottleOptions options, TimeProvider timeProvider )
    {
        _statePath = statePath;
        _source = source;
        _options = options;
        _retryPolicy = new ExponentialDelayRepeatPolicy(
            null,
            options.MinWriteInterval,
            2,
            options.MaxWriteRetryPause );
        _timeProvider = timeProvider;

        // Writes the last changes even when Dispose is never called; unregistered in Dispose.
        AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        CancellationToken stopping = _stopping.Token;
        // The token is read up front, because Dispose disposes the source.
        _ = Task.Run( () => RunAsync( stopping ) );
    }

    public void MarkChanged()
    {
        Volatile.Write( ref _changed, 1 );
        // TryWrite fails when a wake-up is already pending or the channel is completed. The flag
        // set above still carries the change.
        _wakeUps.Writer.TryWrite( true );
    }

    public void Flush()
    {
        SaveIfChanged();
    }

    public void Dispose()
    {
        if ( Interlocked.Exchange( ref _disposed, 1 ) == 1 )
        {
            return;
        }

        AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;

        // Completing the channel ends the loop, and the cancel interrupts a pending delay.
        _wakeUps.Writer.TryComplete();
        _stopping.Cancel();
        _stopping.Dispose();
        // _writeLock keeps this final write from overlapping one the background task is still
        // doing.
        Flush();
    }

    private async Task RunAsync( CancellationToken stopping )
    {
        try
        {
            while ( await _wakeUps.Reader.WaitToReadAsync( stopping ) )
            {
                // Draining the pending wake-up lets changes made during the write queue a new one.
                _wakeUps.Reader.TryRead( out _ );
                SaveIfChanged();
                // At most one write per pause; changes made meanwhile stay in memory until then.
                await Task.Delay( GetPauseAfterWrite(), _timeProvider, stopping );
            }
        }
        catch ( OperationCanceledException )
        {
        }
        catch ( Exception exception )
        {
            Log.Error( exception, "The Sentry throttle state saver stopped", _statePath );
        }
    }

    /// <summary>
    ///     Spaces out the attempts after consecutive failures, like <see cref="ExponentialDelayRepeatPolicy" />, so a full
    ///     disk or a stuck antivirus doesn't get an attempt from every completed event.
    /// </summary>
    private TimeSpan GetPauseAfterWrite()
    {
        int failedWritesInARow = Volatile.Read( in _failedWritesInARow );
        // With no failures the plain interval is used, not a step of the policy.
        if ( failedWritesInARow == 0 )
        {
            return _options.MinWriteInterval;
        }

        return _retryPolicy.PauseAfter( failedWritesInARow, _options.MaxWriteRetryPause );
    }

    private void OnProcessExit( object? sender, EventArgs e )
    {
        Flush(); // Catch the last changes before the process ends.
    }

    private void SaveIfChanged()
    {
        lock ( _writeLock ) // One write at the time: the background task and the exit-time flush must not share the file.
        {
            // Cleared before the snapshot, so a change made during the snapshot or the write sets
            // it again and gets its own write.
            if ( Interlocked.Exchange( ref _changed, 0 ) == 0 )
            {
                return;
            }

            // The snapshot is taken outside the try, so only file errors lead to a retry.
            byte[] snapshot = _source.TakeSnapshot();
            try
            {
                AtomicFile.WriteAllBytes( _statePath, snapshot );
                Volatile.Write( ref _failedWritesInARow, 0 );
            }
            catch ( Exception ex ) when ( ex is IOException or UnauthorizedAccessException )
            {
                int failedWritesInARow = Interlocked.Increment( ref _failedWritesInARow );
                Log.Warn( ex, "Could not save the Sentry throttle state", _statePath,
                    failedWritesInARow );
                MarkChanged(); // Tried again after the pause above.
            }
        }
    }
}
