/*
 * Holds the switch that DiagnosticLogger checks, which defaults to off, and a setup class that
 * binds the injected configuration onto it.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace IxraRia.Common.Logging.Diagnostics;

public class DiagnosticLoggingOptions
{
    public bool IsEnabled { get; set; } = false;
}

public class DiagnosticLoggingOptionsSetup(IConfiguration config) : IConfigureOptions<DiagnosticLoggingOptions>
{
    public void Configure(DiagnosticLoggingOptions options)
    {
        config.Bind(options);
    }
}
