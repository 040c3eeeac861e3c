namespace IxraRia.Common.Logging.Diagnostics;

/// <summary>
/// Bounded store of recent diagnostic exceptions.
/// </summary>
public interface IDiagnosticLoggingStore
{
    /// <summary>
    /// Gets a value indicating whether the store accepts exceptions.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Adds an exception to the store.
    /// </summary>
    /// <param name="exception">Exception to add.</param>
    void Add(LoggingException exception);

    /// <summary>
    /// Removes all stored exceptions.
    /// </summary>
    void Clear();

    /// <summary>
    /// Returns the stored exceptions.
    /// </summary>
    LoggingException[] GetAll();
}
