namespace IxraRia.Common.Threading;

/// <summary>
/// A reader-writer lock whose locks are released by disposing them. The thread holding the write lock may take the
/// read lock, and either lock again.
/// </summary>
public sealed class ReaderWriterLock : IDisposable
{
    private readonly ReaderWriterLockSlim _lock = new(LockRecursionPolicy.SupportsRecursion);

    public IDisposable ReadLock()
    {
        _lock.EnterReadLock();
        return new Release(_lock.ExitReadLock);
    }

    public IDisposable WriteLock()
    {
        _lock.EnterWriteLock();
        return new Release(_lock.ExitWriteLock);
    }

    public void Dispose() => _lock.Dispose();

    private sealed class Release(Action exit) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
                exit();
        }
    }
}
