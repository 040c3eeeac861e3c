namespace IxraRia.Common.Tools;

/// <summary>
/// A named mutex that only one process of the current session can hold: the guard a process takes at start to
/// learn whether another instance of it already runs. The name is <paramref name="baseName"/> in the session's
/// (<c>Local\</c>) namespace, followed by <c>_&lt;nameScope&gt;</c> when a scope is given, so instances started
/// under different scopes do not exclude each other.
/// </summary>
public sealed class SingleInstanceMutex : IDisposable
{
    private readonly Mutex _mutex;
    private bool _isAcquired;

    /// <param name="baseName">The name shared by every instance that excludes the others.</param>
    /// <param name="nameScope">An optional scope that sets this group of instances apart; none when empty.</param>
    public SingleInstanceMutex(string baseName, string? nameScope = null)
    {
        Name = string.IsNullOrWhiteSpace(nameScope)
            ? $@"Local\{baseName}"
            : $@"Local\{baseName}_{nameScope}";
        _mutex = new Mutex(initiallyOwned: false, Name);
    }

    /// <summary>The full name of the mutex.</summary>
    public string Name { get; }

    /// <summary>
    /// Takes the mutex without waiting. A mutex left behind by an instance that ended without releasing it is
    /// taken over.
    /// </summary>
    /// <returns><c>true</c> when this instance holds the mutex; <c>false</c> when another instance holds it.</returns>
    public bool TryAcquire()
    {
        if (_isAcquired)
        {
            return true;
        }

        try
        {
            _isAcquired = _mutex.WaitOne(TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            _isAcquired = true;
        }

        return _isAcquired;
    }

    /// <summary>Releases the mutex when this instance holds it, and closes it.</summary>
    public void Dispose()
    {
        if (_isAcquired)
        {
            _isAcquired = false;
            _mutex.ReleaseMutex();
        }

        _mutex.Dispose();
    }
}
