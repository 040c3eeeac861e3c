/*
 * Contract for queuing analytics data, sending a batch at once with cancellation, and finalizing
 * delivery.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IxraRia.Analytics;

public interface IAnalyticsEventQueue {
  Task EnqueueAndFlushIfFullAsync(AnalyticsData data);
  Task SendImmediatelyAsync(AnalyticsBatch batch,
                            CancellationToken cancellationToken);
  Task FinalizeAsync();
}
