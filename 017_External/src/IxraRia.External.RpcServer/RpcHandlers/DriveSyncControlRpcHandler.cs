/*
 * Pauses, resumes and reports the outgoing and incoming sync services as a pair, starting both
 * calls of each pair before awaiting them together.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class DriveSyncControlRpcHandler(
    IOutcomeSyncService outcomeSyncService,
    IIncomeSyncService incomeSyncService) : IRpcHandler
{
    /// <summary>
    /// A pause gives up after this long even if the caller never cancels.
    /// </summary>
    private static readonly TimeSpan PauseTimeout = TimeSpan.FromSeconds(15);

    public async Task PauseSync(CancellationToken cancellationToken = default)
    {
        // The linked source cancels on the caller's token or after PauseTimeout, whichever comes
        // first, and the using disposes it once both pauses finish.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(PauseTimeout);
        await Task.WhenAll(outcomeSyncService.PauseAsync(cts.Token), incomeSyncService.PauseAsync(cts.Token));
    }

    public Task<DriveSyncStatus> GetSyncStatus()
    {
        return Task.FromResult(new DriveSyncStatus(
            IncomeSyncStatus: incomeSyncService.GetSyncStatus(),
            OutcomeSyncStatus: outcomeSyncService.GetSyncStatus()));
    }

    public async Task ResumeSync(CancellationToken cancellationToken = default)
    {
        // Resume has no timeout of its own and honours only the caller's token.
        await Task.WhenAll(outcomeSyncService.ResumeAsync(cancellationToken), incomeSyncService.ResumeAsync(cancellationToken));
    }
}
