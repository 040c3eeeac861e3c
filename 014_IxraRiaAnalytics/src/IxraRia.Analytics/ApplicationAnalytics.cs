/*
 * Holds one process-wide analytics service, which is null until InitService runs.
 */
namespace IxraRia.Analytics;

public static class ApplicationAnalytics {
  public static IAnalyticsService? Service { get; private set; }

  public static void InitService(IAnalyticsService service) => Service =
      service;
}
