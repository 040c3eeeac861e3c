/*
 * Assembles an AnalyticsService: the policy is normalized, its request timeout goes into the
 * client options, the build and policy values are logged, and a queue worker and a parameters
 * builder made from these inputs are passed to the service.
 */
using System.ComponentModel;
using IxraRia.Common.Logging;

namespace IxraRia.Analytics;

[Localizable(false)]
public static class AnalyticsServiceFactory {
  public static AnalyticsService Create(
    string appVersion,
    string osType,
    string userAgent,
    string vendor,
    AnalyticsServicePolicy? policy = null,
    bool managedInstall = false) {
    // A null policy becomes a default one. Normalizing first means the timeout, the log lines and
    // the worker all see the repaired values.
    AnalyticsServicePolicy normalizedPolicy = (policy ?? new()).Normalize();

    AnalyticsClientOptions clientOptions = new() {
      RequestTimeout = normalizedPolicy.RequestTimeout
    };

    ILogger logger = LogManager.GetCustomLogger(nameof(Analytics));
    logger.Info("AnalyticsService build", appVersion, osType);
    logger.Info("AnalyticsService policy", normalizedPolicy.SendInterval,
                normalizedPolicy.RetryDelays, normalizedPolicy.RequestTimeout);

    AnalyticsQueueWorker eventQueue = new(clientOptions, userAgent,
                                          normalizedPolicy, logger);
    AnalyticsParametersBuilder requestBuilder =
        new(appVersion, osType, vendor, managedInstall);
    return new(requestBuilder, eventQueue);
  }
}
