/*
 * Returns zipped event logs as bytes, bounded by a caller-given timeout.
 */
namespace IxraRia.Application.Feedback.EventLogs;

public interface IEventLogsCollector
{
    Task<byte[]> GetZippedEventLogs(TimeSpan timeout, CancellationToken cancellationToken = default);
}
