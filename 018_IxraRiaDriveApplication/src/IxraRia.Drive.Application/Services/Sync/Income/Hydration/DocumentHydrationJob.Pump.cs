using System.Net;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public sealed partial class DocumentHydrationJob
{
    /// <summary>
    /// One bounded step of the download: takes the next missing range (a requested one first), downloads it and
    /// commits it into the staging file, then releases the readers that range satisfies.
    /// </summary>
    public async Task<HydrationPumpOutcome> PumpOnceAsync(CancellationToken cancellationToken)
    {
        if (_queue.IsComplete)
        {
            return new HydrationPumpOutcome(HydrationPumpResult.Complete, 0);
        }

        if (!_queue.TryTakeNext(_settings.MaxBlocksPerRequest, out var range))
        {
            return new HydrationPumpOutcome(HydrationPumpResult.Idle, 0);
        }

        var (offset, length) = GetByteRange(range);

        try
        {
            var content = await DownloadRangeAsync(offset, length, cancellationToken);

            if (content.Length != length)
            {
                throw new InvalidDataException($"Range {offset}+{length} of '{DocumentPath}' came back with {content.Length} bytes.");
            }

            if (!TryCommitStaged(offset, content, range))
            {
                _queue.Release(range);
                return new HydrationPumpOutcome(HydrationPumpResult.Failed, 0);
            }

            _queue.Complete(range);
            Interlocked.Exchange(ref _consecutiveFailures, 0);
            ReleaseSatisfiedWaiters();

            return new HydrationPumpOutcome(
                _queue.IsComplete ? HydrationPumpResult.Complete : HydrationPumpResult.Fetched, content.Length);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _queue.Release(range);
            throw;
        }
        catch (Exception exception)
        {
            _queue.Release(range);
            Interlocked.Increment(ref _consecutiveFailures);

            if (exception is ServerRequestException { StatusCode: HttpStatusCode.NotFound })
            {
                MarkGone();
            }

            _logger.Warn(exception, "Range download failed", DocumentPath, offset, length, _consecutiveFailures);
            return new HydrationPumpOutcome(HydrationPumpResult.Failed, 0);
        }
    }
}
