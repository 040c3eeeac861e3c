/*
 * Keeps two unbounded queues of placeholder ids for one partition, a read lane and a
 * background-fill lane, and hands ids one at a time to a single consumer through TakeNextAsync.
 * That method always empties the read lane before taking from background fill, and only waits when
 * both lanes are empty. After Complete, further queueing is silently dropped, because TryWrite
 * returns false on a completed channel.
 */
using System.Threading.Channels;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

public sealed class HydrationPartition
{
    private readonly Channel<Guid> _reads = CreateLane();
    private readonly Channel<Guid> _backgroundFill = CreateLane();

    public void QueueForRead(Guid localId) => _reads.Writer.TryWrite(localId);

    public void QueueForBackgroundFill(Guid localId) => _backgroundFill.Writer.TryWrite(localId);

    public void Complete()
    {
        _reads.Writer.TryComplete();
        _backgroundFill.Writer.TryComplete();
    }

    // Reads are drained ahead of background fill.  Returns null once both lanes are complete.
    public async Task<Guid?> TakeNextAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            if (_reads.Reader.TryRead(out var readLocalId))
                return readLocalId;

            if (_backgroundFill.Reader.TryRead(out var fillLocalId))
                return fillLocalId;

            if (!await WaitForWorkAsync(cancellationToken))
                return null;
        }
    }

    /// <summary>
    /// SingleReader means only one caller may run TakeNextAsync on a partition at a time.
    /// </summary>
    private static Channel<Guid> CreateLane() => Channel.CreateUnbounded<Guid>(
        new UnboundedChannelOptions { SingleReader = true });

    private async Task<bool> WaitForWorkAsync(CancellationToken cancellationToken)
    {
        var readsReady = _reads.Reader.WaitToReadAsync(cancellationToken).AsTask();
        var backgroundFillReady = _backgroundFill.Reader.WaitToReadAsync(cancellationToken).AsTask();

        var firstAnswer = await Task.WhenAny(readsReady, backgroundFillReady);
        // A false answer means only that this lane is completed and empty, so the result then
        // depends on the other lane; completing a single lane never ends the consumer's loop.
        if (await firstAnswer)
            return true;

        return await (firstAnswer == readsReady ? backgroundFillReady : readsReady);
    }
}
