using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Runtime.ExceptionServices;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Drive.Application.FileSystem.Versions;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Hydrates a placeholder document in the background: resolves a storage URL once per document,
/// on the first range that actually has to be downloaded, downloads queued ranges and commits
/// them into the staging file, and releases readers waiting for a range or for the end of the job.
/// </summary>
[Localizable(false)]
public sealed partial class DocumentHydrationJob : IDisposable
{
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly IStorageDownloadClient _storageDownloadClient;
    private readonly ContentBlockMapFile _blockMapFile;
    private readonly HydrationSettings _settings;
    private readonly TimeProvider _timeProvider;
    private readonly HydrationRangeQueue _queue;
    private readonly ReaderWriterLockSlim _stagingAccess = new();
    private readonly object _waitersLock = new();
    private readonly List<RangeWaiter> _waiters = [];
    private readonly List<RangeWaiter> _endWaiters = [];

    private FileStream? _stagingStream;
    private Uri? _storageUrl;
    private bool _isEnded;
    private bool _isEndSatisfied;
    private bool _isDisposed;
    private int _isPublishing;
    private int _consecutiveFailures;
    private long _lastRequestAtTicks;

    public DocumentHydrationJob(DocumentHydrationTarget target, VersionStagingHandle staging,
        ContentBlockMapFile blockMapFile, IStorageDownloadClient storageDownloadClient,
        HydrationSettings settings, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(blockMapFile);

        Target = target;
        Staging = staging;
        _blockMapFile = blockMapFile;
        _storageDownloadClient = storageDownloadClient;
        _settings = settings;
        _timeProvider = timeProvider;
        _queue = new HydrationRangeQueue(blockMapFile.ReadBlockMap());
        _lastRequestAtTicks = timeProvider.GetUtcNow().UtcTicks;
    }

    public DocumentHydrationTarget Target { get; }

    public VersionStagingHandle Staging { get; }

    /// <summary>Content identity the hydration was started for.</summary>
    public string ContentIdentity => Target.BlobId;

    public Guid LocalId => Staging.LocalId;

    public string DocumentPath => Staging.DocumentPath;

    public long ContentSize => _queue.ContentSize;

    public bool IsComplete => _queue.IsComplete;

    /// <summary>Whether a reader is waiting in this job right now, for a range or for its end.</summary>
    public bool HasBlockedReaders
    {
        get
        {
            lock (_waitersLock)
            {
                return _waiters.Count > 0 || _endWaiters.Count > 0;
            }
        }
    }

    public DateTimeOffset LastRequestAt => new(Interlocked.Read(in _lastRequestAtTicks), TimeSpan.Zero);

    public int ConsecutiveFailures => _consecutiveFailures;

    public bool IsSuperseded { get; private set; }

    public bool IsGone { get; private set; }

    /// <summary>Whether the job has terminated and its stream will stay at the size it reached.</summary>
    public bool IsEnded
    {
        get
        {
            lock (_waitersLock)
            {
                return _isEnded;
            }
        }
    }

    /// <summary>
    /// Creates the staging file at the content size so a concrete file exists while ranges are
    /// still downloading.
    /// </summary>
    public void EnsureStagingFile() => OpenStagingForWrite().Dispose();

    public void MarkSuperseded() => IsSuperseded = true;

    public void MarkGone() => IsGone = true;

    /// <summary>
    /// Single-flight gate for publishing the finished hydration: only the first caller gets true.
    /// </summary>
    public bool TryBeginPublish() => Interlocked.Exchange(ref _isPublishing, 1) == 0;

    /// <summary>
    /// Records the time of the request and adds the reader's range to the job's queue.
    /// </summary>
    public void RequestRange(long offset, long length)
    {
        Interlocked.Exchange(ref _lastRequestAtTicks, _timeProvider.GetUtcNow().UtcTicks);
        _queue.RequestRange(offset, length);
    }

    /// <summary>
    /// Waits until the requested range is staged. Returns false when the job ended without it or
    /// the budget was exhausted.
    /// </summary>
    public async Task<bool> WaitForRangeAsync(long offset, long length, TimeSpan budget, CancellationToken cancellationToken)
    {
        if (_queue.Covers(offset, length))
        {
            return true;
        }

        RangeWaiter waiter;

        lock (_waitersLock)
        {
            if (_isEnded)
            {
                return false;
            }

            waiter = new RangeWaiter(offset, length);
            _waiters.Add(waiter);

            // The job may have staged the range while the waiter was being registered.
            if (_queue.Covers(offset, length))
            {
                waiter.Complete(true);
            }
        }

        try
        {
            return await waiter.WaitAsync(budget, cancellationToken);
        }
        finally
        {
            lock (_waitersLock)
            {
                _waiters.Remove(waiter);
            }
        }
    }

    /// <summary>
    /// Waits until the job has ended. Returns whether it ended successfully, or false when the
    /// budget was exhausted.
    /// </summary>
    public async Task<bool> WaitForEndAsync(TimeSpan budget, CancellationToken cancellationToken)
    {
        RangeWaiter waiter;

        lock (_waitersLock)
        {
            if (_isEnded)
            {
                return _isEndSatisfied;
            }

            waiter = new RangeWaiter(0, 0);
            _endWaiters.Add(waiter);
        }

        try
        {
            return await waiter.WaitAsync(budget, cancellationToken);
        }
        finally
        {
            lock (_waitersLock)
            {
                _endWaiters.Remove(waiter);
            }
        }
    }

    /// <summary>
    /// Reads from the staging file only; returns false when the job is disposed or the staging
    /// file does not exist.
    /// </summary>
    public bool TryReadStaged(long offset, byte[] buffer, out int bytesRead)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        bytesRead = 0;

        _stagingAccess.EnterReadLock();

        try
        {
            if (_isDisposed || !File.Exists(Staging.StagingPath))
            {
                return false;
            }

            using var stream = new FileStream(Staging.StagingPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            stream.Seek(offset, SeekOrigin.Begin);
            bytesRead = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);

            return true;
        }
        finally
        {
            _stagingAccess.ExitReadLock();
        }
    }

    /// <summary>
    /// Write-locks the staging for the caller and closes the job's own handles on the staged
    /// files first; disposing the result releases the lock. Returns null when the job is already
    /// disposed.
    /// </summary>
    public IDisposable? TakeStagingForSeal()
    {
        _stagingAccess.EnterWriteLock();

        try
        {
            if (_isDisposed)
            {
                _stagingAccess.ExitWriteLock();

                return null;
            }

            CloseStagedFiles();
        }
        catch
        {
            _stagingAccess.ExitWriteLock();
            throw;
        }

        return new StagingSealScope(_stagingAccess);
    }

    private sealed class StagingSealScope(ReaderWriterLockSlim stagingAccess) : IDisposable
    {
        public void Dispose() => stagingAccess.ExitWriteLock();
    }

    /// <summary>
    /// Closes the job's handles on the staged files without ending the job; a later commit
    /// reopens the staging stream.
    /// </summary>
    public void ReleaseIdleFiles()
    {
        if (_isDisposed)
        {
            return;
        }

        _stagingAccess.EnterWriteLock();

        try
        {
            if (_isDisposed)
            {
                return;
            }

            _stagingStream?.Dispose();
            _stagingStream = null;
            _blockMapFile.Close();
        }
        finally
        {
            _stagingAccess.ExitWriteLock();
        }
    }

    /// <summary>
    /// Closes the staging stream and the block map. An in-flight commit re-checks disposal under
    /// the lock and skips touching the closed stream.
    /// </summary>
    public void CloseStaging()
    {
        if (_isDisposed)
        {
            return;
        }

        _stagingAccess.EnterWriteLock();

        try
        {
            if (_isDisposed)
            {
                return;
            }

            CloseStagedFiles();

            _isDisposed = true;
        }
        finally
        {
            _stagingAccess.ExitWriteLock();
        }
    }

    /// <summary>
    /// Ends waiting after a failure: every waiting reader is released unsatisfied.
    /// </summary>
    public void Fail() => EndWaiting(false);

    public void Finish() => EndWaiting(true);

    public void Dispose()
    {
        CloseStaging();
        Fail();
    }

    private static void Release(List<RangeWaiter> waiters, bool isSatisfied)
    {
        if (waiters.Count == 0)
        {
            return;
        }

        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            foreach (var waiter in waiters)
            {
                waiter.Complete(isSatisfied);
            }
        }, null);
    }

    private static bool IsExpiredStorageUrl(ServerRequestException exception) =>
        exception.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.NotFound;

    private (long Offset, int Length) GetByteRange(HydrationBlockRange range)
    {
        var offset = (long)range.FirstBlock * _queue.BlockSize;
        var end = Math.Min((long)(range.LastBlock + 1) * _queue.BlockSize, ContentSize);

        return (offset, (int)(end - offset));
    }

    private async Task<byte[]> DownloadRangeAsync(long offset, int length, CancellationToken cancellationToken)
    {
        var storageUrl = _storageUrl ??= await _storageDownloadClient.ResolveStorageUrl(Target.DownloadPath, cancellationToken);

        try
        {
            return await _storageDownloadClient.DownloadRange(storageUrl, offset, offset + length - 1, cancellationToken);
        }
        catch (ServerRequestException exception) when (IsExpiredStorageUrl(exception))
        {
            _logger.Trace("Storage url expired, resolving a fresh one", [DocumentPath, exception.StatusCode]);

            _storageUrl = await _storageDownloadClient.ResolveStorageUrl(Target.DownloadPath, cancellationToken);

            return await _storageDownloadClient.DownloadRange(_storageUrl, offset, offset + length - 1, cancellationToken);
        }
    }

    private bool TryCommitStaged(long offset, byte[] content, HydrationBlockRange range)
    {
        _stagingAccess.EnterReadLock();

        try
        {
            if (_isDisposed)
            {
                return false;
            }

            var stream = _stagingStream ??= OpenStagingForWrite();

            stream.Seek(offset, SeekOrigin.Begin);
            stream.Write(content);
            stream.Flush(flushToDisk: true);

            _blockMapFile.MarkReceived(range.FirstBlock, range.LastBlock);

            return true;
        }
        finally
        {
            _stagingAccess.ExitReadLock();
        }
    }

    private FileStream OpenStagingForWrite()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Staging.StagingPath)!);

        var stream = new FileStream(Staging.StagingPath, FileMode.OpenOrCreate, FileAccess.Write,
            FileShare.ReadWrite | FileShare.Delete);

        if (stream.Length != ContentSize)
        {
            stream.SetLength(ContentSize);
        }

        return stream;
    }

    private void CloseStagedFiles()
    {
        _stagingStream?.Dispose();
        _stagingStream = null;
        _blockMapFile.Dispose();
    }

    private void EndWaiting(bool isSatisfied)
    {
        List<RangeWaiter> waiters;

        lock (_waitersLock)
        {
            if (_isEnded)
            {
                return;
            }

            _isEnded = true;
            _isEndSatisfied = isSatisfied;
            waiters = [.. _waiters, .. _endWaiters];
            _waiters.Clear();
            _endWaiters.Clear();
        }

        Release(waiters, isSatisfied);
    }

    private void ReleaseSatisfiedWaiters()
    {
        List<RangeWaiter> waiters;

        lock (_waitersLock)
        {
            waiters = [.. _waiters.Where(waiter => _queue.Covers(waiter.Offset, waiter.Length))];

            foreach (var waiter in waiters)
            {
                _waiters.Remove(waiter);
            }
        }

        Release(waiters, true);
    }

    private sealed class RangeWaiter(long offset, long length)
    {
        private readonly TaskCompletionSource<bool> _completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public long Offset { get; } = offset;

        public long Length { get; } = length;

        public void Complete(bool isSatisfied) => _completion.TrySetResult(isSatisfied);

        public async Task<bool> WaitAsync(TimeSpan budget, CancellationToken cancellationToken)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            timeout.CancelAfter(budget);
            var registration = timeout.Token.Register(() => _completion.TrySetResult(false));

            Exception? exception = null;

            try
            {
                var isSatisfied = await _completion.Task;

                cancellationToken.ThrowIfCancellationRequested();

                return isSatisfied;
            }
            catch (Exception e)
            {
                exception = e;
            }
            finally
            {
                await registration.DisposeAsync();
            }

            if (exception is not null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }

            throw new InvalidOperationException("Unexpected end of range wait.");
        }
    }
}

/// <summary>
/// Identifies one hydratable document: its local identity and documents-tree path, its cloud
/// identifiers, the content identity and size of the requested version, and the cloud path name
/// the content is downloaded by.
/// </summary>
/// <param name="LocalId">Staging file name and block-map identity on this machine.</param>
/// <param name="DocumentPath">Documents-tree path of the entry.</param>
/// <param name="AccountId">Cloud account the document belongs to.</param>
/// <param name="CloudParentId">Cloud folder id of the placeholder.</param>
/// <param name="CloudId">Cloud file id.</param>
/// <param name="BlobId">Content identity of the requested version.</param>
/// <param name="ContentSize">Content size of the requested version.</param>
/// <param name="DownloadPath">Cloud path name the content is downloaded by.</param>
public sealed record DocumentHydrationTarget(
    Guid LocalId,
    string DocumentPath,
    long AccountId,
    long CloudParentId,
    long CloudId,
    string BlobId,
    long ContentSize,
    string DownloadPath);
