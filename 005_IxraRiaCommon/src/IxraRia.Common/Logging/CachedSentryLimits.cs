using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading;
using IxraRia.Common.RemoteConfig;
using IxraRia.Common.RepeatPolicies;

namespace IxraRia.Common.Logging;

/// <summary>
/// The Sentry limits from the last remote configuration the app downloaded, followed as the
/// cache changes.
/// </summary>
/// <remarks>
/// Construct once and keep a reference for the whole run, because it owns the watch on the
/// file.
/// </remarks>
internal sealed class CachedSentryLimits : ISentryLimitsSource, IDisposable
{
    /// <summary>
    /// The first pause after a failed read, and the unit of the pauses that follow.
    /// </summary>
    private static readonly TimeSpan FirstReadRetryPause = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Caps the pause between reads once failures repeat, so a broken cache is still retried at
    /// least this often.
    /// </summary>
    private static readonly TimeSpan MaxReadRetryPause = TimeSpan.FromMinutes(1);
    /// <summary>
    /// The pause between the quick reads that follow a change notification.
    /// </summary>
    private static readonly TimeSpan ChangeReadRetryDelay = TimeSpan.FromMilliseconds(50);

    private static readonly IRepeatPolicy ReadRetryPolicy = new ExponentialDelayRepeatPolicy(
        null,
        FirstReadRetryPause,
        2,
        MaxReadRetryPause);

    /// <summary>
    /// Counts the final attempt made through Reload, so a change gets two unrecorded tries, then
    /// one whose failure starts the back-off.
    /// </summary>
    private const int ChangeReadAttempts = 3;

    private readonly AppRemoteConfigCache _cache;
    private readonly string _cacheDirectory;
    private readonly TimeProvider _timeProvider;
    private readonly object _reloadLock = new();

    /// <summary>
    /// Defaults until the first read, so Current has a value even if the cache is never readable.
    /// </summary>
    private SentryLimits _current = SentryLimits.Default;
    private FileSystemWatcher _watcher;
    private bool _watchStarted;
    private bool _disposed;

    /// <summary>
    /// These three are guarded by _reloadLock and hold the back-off after failed reads.
    /// </summary>
    private int _failedReadsInARow;
    private long _lastFailedReadTimestamp;
    private TimeSpan _readRetryPause;

    /// <remarks>
    /// Set from the watch thread and after a failed read, cleared before each read, so a
    /// replacement that lands while a read is in flight is not lost.
    /// </remarks>
    private volatile bool _stale = true;

    public CachedSentryLimits(string cachePath, TimeProvider timeProvider)
    {
        _cache = new AppRemoteConfigCache(cachePath);
        _cacheDirectory = Path.GetDirectoryName(Path.GetFullPath(cachePath))
            ?? throw new ArgumentException("The remote configuration cache cannot be a root directory.", nameof(cachePath));
        _timeProvider = timeProvider;
    }

    private static ILogger Logger => LogManager.GetLogger();

    /// <summary>
    /// The lock is taken only when a read is needed. Because _stale starts true, the first call
    /// reads the cache and starts the watch.
    /// </summary>
    public SentryLimits Current => _stale ? ReloadIfDue() : Volatile.Read(ref _current);

    public void Dispose()
    {
        // Set under the lock so TryReload cannot start a watcher after disposal.
        lock (_reloadLock)
        {
            _disposed = true;
            _watcher?.Dispose();
        }
    }

    private FileSystemWatcher WatchOrNull()
    {
        var cachePath = _cache.Path;
        try
        {
            // FileSystemWatcher rejects a directory that does not exist, so it is created before
            // the cache is ever written.
            Directory.CreateDirectory(_cacheDirectory);
            var watcher = new FileSystemWatcher(_cacheDirectory, Path.GetFileName(cachePath))
            {
                // NotifyFilters.LastAccess is deliberately left out: anything merely reading
                // the file would fire it.
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            watcher.Created += (_, _) => OnCacheChanged();
            watcher.Changed += (_, _) => OnCacheChanged();
            watcher.Renamed += (_, _) => OnCacheChanged();
            watcher.Deleted += (_, _) => OnCacheChanged();
            // Events may have been dropped, so the file is read again rather than trusting the
            // last value.
            watcher.Error += (_, e) =>
            {
                Logger.Warn(e.GetException(), "Lost track of the remote configuration cache; reading it again", cachePath);
                OnCacheChanged();
            };
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Logger.Warn(exception, "Cannot watch the remote configuration cache; a change applies from the next start", cachePath);
            return null;
        }
    }

    /// <summary>
    /// Runs on the watch thread and ignores the back-off, since a change is a reason to read now.
    /// </summary>
    private void OnCacheChanged()
    {
        _stale = true;
        // A download replaces the file, so a read may land while it is being swapped;
        // a couple of quick retries give the new file time to settle.
        for (var attempt = 1; attempt < ChangeReadAttempts; attempt++)
        {
            if (TryReload(out _))
                return;
            Thread.Sleep(ChangeReadRetryDelay);
        }
        // Unlike TryReload, this records the failure and starts the back-off.
        Reload();
    }

    private SentryLimits ReloadIfDue()
    {
        lock (_reloadLock)
        {
            // During the back-off the last good value is returned without touching the file, so
            // frequent Current calls do not hammer a failing disk.
            if (_failedReadsInARow > 0
                && _timeProvider.GetElapsedTime(_lastFailedReadTimestamp) < _readRetryPause)
                return _current;

            return Reload();
        }
    }

    private SentryLimits Reload()
    {
        lock (_reloadLock)
        {
            if (TryReload(out var failure))
                return _current;

            _failedReadsInARow++;
            _lastFailedReadTimestamp = _timeProvider.GetTimestamp();
            _readRetryPause = ReadRetryPolicy.PauseAfter(_failedReadsInARow, MaxReadRetryPause);
            Logger.Warn(
                failure,
                "Cannot read the remote configuration cache; keeping the current Sentry limits",
                _cache.Path,
                _failedReadsInARow,
                _readRetryPause);
            return _current;
        }
    }

    /// <returns>Whether the read succeeded.</returns>
    private bool TryReload([NotNullWhen(false)] out Exception failure)
    {
        lock (_reloadLock)
        {
            var previous = _current;

            // The watch starts lazily and only once. A watch that failed to start is not retried.
            if (!_watchStarted && !_disposed)
            {
                _watchStarted = true;
                _watcher = WatchOrNull();
            }

            try
            {
                // Cleared before the read, so a replacement that lands while it is still in
                // flight is caught by the next one rather than lost.
                _stale = false;
                var cached = _cache.ReadOrNull();
                // A missing, foreign or malformed cache yields null and resets to the defaults.
                // Only I/O failures keep the previous limits.
                var limits = cached?.Config.SentryLimits ?? SentryLimits.Default;
                Volatile.Write(ref _current, limits);
                _failedReadsInARow = 0;
                if (previous != limits)
                    Logger.Info("Sentry limits changed by the remote configuration", previous, limits);
                failure = null;
                return true;
            }
            // The downloader swaps the file, so a read landing in that gap can fail.
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Marked stale so a later Current retries, subject to the back-off.
                _stale = true;
                failure = exception;
                return false;
            }
        }
    }
}
