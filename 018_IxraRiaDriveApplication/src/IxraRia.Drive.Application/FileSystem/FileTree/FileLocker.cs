namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Serializes the changes of one node, or of one path, across the drive's callbacks and the sync engine. A lock is
/// taken per node (by its local id) or per path; the same thread may take it again while it holds it.
/// </summary>
/// <remarks>
/// The two-argument forms take the lock on behalf of an operation that already holds
/// <c>alreadyHeld</c>/<c>requestedFrom</c>: when both name the same node or path, nothing more is taken.
/// </remarks>
public class FileLocker
{
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(30);
    private static readonly IDisposable NothingTaken = new Release(null, string.Empty, null);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public IDisposable WriteLock(string path) => Acquire("path:" + path);

    public IDisposable WriteLock(string path, string alreadyHeldPath) =>
        string.Equals(path, alreadyHeldPath, StringComparison.OrdinalIgnoreCase) ? NothingTaken : WriteLock(path);

    public IDisposable WriteLock(ILocalNode node) => WriteLock(node.LocalId);

    public IDisposable WriteLock(ILocalNode node, ILocalNode requestedFrom) =>
        node.LocalId == requestedFrom.LocalId ? NothingTaken : WriteLock(node.LocalId);

    public IDisposable WriteLock(Guid localId) => Acquire("node:" + localId.ToString("N"));

    /// <summary>
    /// Takes the node's lock ahead of a change that may follow under <see cref="WriteLock(ILocalNode)"/>.
    /// </summary>
    public IDisposable UpgradeLock(ILocalNode node) => WriteLock(node.LocalId);

    private IDisposable Acquire(string key)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out entry!))
            {
                entry = new Entry();
                _entries.Add(key, entry);
            }

            entry.Users++;
        }

        var taken = false;
        try
        {
            Monitor.TryEnter(entry, LockTimeout, ref taken);
        }
        finally
        {
            if (!taken)
                Forget(key, entry);
        }

        if (!taken)
            throw new TimeoutException($"The lock of '{key}' was not released within {LockTimeout}.");

        return new Release(this, key, entry);
    }

    private void Forget(string key, Entry entry)
    {
        lock (_gate)
        {
            if (--entry.Users == 0)
                _entries.Remove(key);
        }
    }

    private sealed class Entry
    {
        public int Users;
    }

    private sealed class Release(FileLocker? locker, string key, Entry? entry) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (locker is null || entry is null || Interlocked.Exchange(ref _released, 1) == 1)
                return;

            Monitor.Exit(entry);
            locker.Forget(key, entry);
        }
    }
}
