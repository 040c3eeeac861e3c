/*
 * A no-op store: it reports disabled, discards adds and always returns an empty array.
 */
namespace IxraRia.Common.Logging.Diagnostics;

public class DisabledDiagnosticsLoggingStore : IDiagnosticLoggingStore
{
    public bool IsEnabled => false;

    public void Add(LoggingException exception) { }

    public void Clear() { }

    public LoggingException[] GetAll() => [];
}
