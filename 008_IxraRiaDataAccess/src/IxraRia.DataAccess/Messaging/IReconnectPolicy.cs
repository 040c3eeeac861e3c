/*
 * Decides for each attempt number whether to retry a reconnect and how long to wait first.
 */
namespace IxraRia.DataAccess.Messaging;

public interface IReconnectPolicy
{
    string Description { get; }
    bool ShouldRetry(int attempt);
    TimeSpan GetRetryDelay(int attempt);
}
