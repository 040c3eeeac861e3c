/*
 * Keeps captured LoggingException records in one process-wide instance created by Initialize.
 * Every read and write goes through one lock, so loggers on many threads can add while callers
 * read or clear.
 */
using IxraRia.Common.Collections;

namespace IxraRia.Common.Logging.Diagnostics;

public class DiagnosticLoggingStore : IDiagnosticLoggingStore
{
    private static DiagnosticLoggingStore? _instance;

    private readonly object _lock = new();
    /// <summary>
    /// Built with 100 and touched only under _lock.
    /// </summary>
    private readonly CircularCollection<LoggingException> _collection = new(100);

    private DiagnosticLoggingStore() { }
    
    public static bool IsInitialized => _instance is not null;
    /// <summary>
    /// Throws until Initialize has run, so check IsInitialized first.
    /// </summary>
    public static DiagnosticLoggingStore Instance => _instance ?? throw new InvalidOperationException("Diagnostic logging store is not initialized");

    public bool IsEnabled => true;

    public static void Initialize()
    {
        if (_instance is not null) return;
        _instance = new();
    }

    public void Add(LoggingException exception)
    {
        lock (_lock)
        {
            _collection.Add(exception);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _collection.Clear();
        }
    }

    public LoggingException[] GetAll()
    {
        lock (_lock)
        {
            return _collection.ToArray();
        }
    }
}
