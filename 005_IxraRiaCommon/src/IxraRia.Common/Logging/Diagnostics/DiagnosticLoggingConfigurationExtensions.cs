/*
 * Registers diagnostic capture with a logging builder: the store, enabled options, the provider,
 * and an Error/Critical filter for that provider.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace IxraRia.Common.Logging.Diagnostics;

public static class DiagnosticLoggingExtensions
{
    public static ILoggingBuilder AddDiagnostics(this ILoggingBuilder builder)
    {
        // Initialize must run before AddDiagnosticLoggingStore, or that call registers the
        // disabled store.
        DiagnosticLoggingStore.Initialize();

        builder.Services.AddOptions<DiagnosticLoggingOptions>()
            .Configure(options => options.IsEnabled = true);

        builder.Services.AddDiagnosticLoggingStore();
        builder.Services.AddSingleton<ILoggerProvider, DiagnosticLoggerProvider>();

        builder.AddFilter<DiagnosticLoggerProvider>(x => x is LogLevel.Error or LogLevel.Critical);

        return builder;
    }

    public static IServiceCollection AddDiagnosticLoggingStore(this IServiceCollection services)
    {
        // Without a prior Initialize, the services get a transient DisabledDiagnosticsLoggingStore
        // that ignores adds.
        if (DiagnosticLoggingStore.IsInitialized)
            return services.AddSingleton<IDiagnosticLoggingStore>(DiagnosticLoggingStore.Instance);
        else
            return services.AddTransient<IDiagnosticLoggingStore, DisabledDiagnosticsLoggingStore>();
    }
}
