/*
 * Hands each category a new DiagnosticLogger that shares one options value and one store. The
 * provider holds nothing that needs disposal.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace IxraRia.Common.Logging.Diagnostics;

using ILogger = Microsoft.Extensions.Logging.ILogger;

public class DiagnosticLoggerProvider(IOptions<DiagnosticLoggingOptions> options, IDiagnosticLoggingStore store) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new DiagnosticLogger(categoryName, options.Value, store);

    public void Dispose() {}
}
