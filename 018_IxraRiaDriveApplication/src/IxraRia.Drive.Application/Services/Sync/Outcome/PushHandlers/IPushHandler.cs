/*
 * Pushes one local change to the cloud, returning a PushResult; cancellable.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome.PushHandlers;

public interface IPushHandler
{
    Task<PushResult> Process(LocalChange change, CancellationToken cancellationToken = default);
}
