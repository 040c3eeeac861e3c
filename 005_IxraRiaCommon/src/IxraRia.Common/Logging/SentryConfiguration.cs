using Microsoft.Extensions.Logging;
using Sentry;
using Sentry.Extensibility;
using Sentry.Extensions.Logging;
using IxraRia.Common.Telemetry;

namespace IxraRia.Common.Logging;

/// <summary>
/// The Sentry settings of the file logger factory. No DSN is configured, so the SDK stays disabled and
/// nothing leaves the machine; the filters and the throttle apply as soon as one is.
/// </summary>
internal sealed class SentryConfiguration
{
    private const string VendorTag = "vendor";
    private const string ManagedInstallTag = "managed_install";

    public void Apply(SentryLoggingOptions options, IExceptionFilter? exceptionFilter, SentryEventThrottle? throttle,
        string? vendor, bool managedInstall)
    {
        options.Dsn = SentryConstants.DisableSdkDsnValue;
        options.MinimumEventLevel = LogLevel.Error;
        options.MinimumBreadcrumbLevel = LogLevel.Information;
        options.DefaultTags[VendorTag] = VendorIdentity.Resolve(vendor);
        options.DefaultTags[ManagedInstallTag] = managedInstall ? "true" : "false";

        if (exceptionFilter != null)
        {
            options.AddExceptionFilter(exceptionFilter);
        }

        if (throttle != null)
        {
            options.SetBeforeSend((sentryEvent, _) => throttle.AdmitOrNull(sentryEvent));
        }
    }
}
