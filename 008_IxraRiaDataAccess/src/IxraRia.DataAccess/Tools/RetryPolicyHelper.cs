using Polly;
using Polly.Retry;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.DataAccess.Tools;

/// <summary>
/// Retries for reading a document or directory back right after it was changed: the server's listings may not
/// show the change at once, so a missing entry is asked for again a few times.
/// </summary>
internal static class RetryPolicyHelper
{
    private const int FetchRetryCount = 3;
    private static readonly TimeSpan FetchFirstRetryDelay = TimeSpan.FromMilliseconds(500);

    public static AsyncRetryPolicy<Document?> CreateDocumentFetchRetryPolicy() =>
        Policy.HandleResult<Document?>(document => document is null)
            .WaitAndRetryAsync(FetchRetryCount, GetFetchRetryDelay);

    public static AsyncRetryPolicy<Directory?> CreateDirectoryFetchRetryPolicy() =>
        Policy.HandleResult<Directory?>(directory => directory is null)
            .WaitAndRetryAsync(FetchRetryCount, GetFetchRetryDelay);

    // 0.5 s, 1 s, 2 s
    private static TimeSpan GetFetchRetryDelay(int attempt) => FetchFirstRetryDelay * Math.Pow(2, attempt - 1);
}
