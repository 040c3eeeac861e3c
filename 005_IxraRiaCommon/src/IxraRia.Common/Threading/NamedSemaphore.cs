namespace IxraRia.Common.Threading;

/// <summary>
/// One asynchronous lock per name (case-insensitive), held until the returned <see cref="NamedSemaphoreLock"/> is
/// disposed. A name's lock is forgotten once nobody holds or waits for it.
/// </summary>
public sealed class NamedSemaphore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    /// <exception cref="TimeoutException">The lock was not acquired within <paramref name="timeout"/>.</exception>
    public async Task<NamedSemaphoreLock> AcquireLockAsync(string name, TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(name, out entry!))
            {
                entry = new Entry();
                _entries.Add(name, entry);
            }

            entry.Users++;
        }

        var acquired = false;
        try
        {
            acquired = await entry.Semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            if (!acquired)
                Forget(name, entry);
        }

        if (!acquired)
            throw new TimeoutException($"The lock '{name}' was not acquired within {timeout}.");

        return new NamedSemaphoreLock(() =>
        {
            entry.Semaphore.Release();
            Forget(name, entry);
        });
    }

    private void Forget(string name, Entry entry)
    {
        lock (_gate)
        {
            if (--entry.Users == 0)
                _entries.Remove(name);
        }
    }

    private sealed class Entry
    {
        public readonly SemaphoreSlim Semaphore = new(1, 1);
        public int Users;
    }
}

/// <summary>
/// A lock taken from a <see cref="NamedSemaphore"/>; disposing it releases the lock.
/// </summary>
public sealed class NamedSemaphoreLock : IDisposable
{
    private Action? _release;

    internal NamedSemaphoreLock(Action release) => _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
