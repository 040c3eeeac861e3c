/*
 * Fetches an account's root directory through the injected directory client and throws when none
 * comes back, so GetAsync either returns a non-null directory or fails.
 */
using System.Diagnostics;
using IxraRia.DataAccess.Interfaces;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.FileSystem;

public class AccountRootProvider : IAccountRootProvider
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly IDirectoryClient _directoryClient;

    public AccountRootProvider(IDirectoryClient directoryClient)
    {
        _directoryClient = directoryClient;
    }

    public async Task<Directory> GetAsync(long accountId)
    {
        // ConfigureAwait(false) lets the rest of the method resume on any thread rather than the
        // caller's context.
        var rootNode = await _directoryClient.GetRoot(accountId).ConfigureAwait(false);
        if (rootNode == null)
        {
            throw new Exception($"Failed to retrieve account directory. AccountId: {accountId}.");
        }
        return rootNode;
    }
}
