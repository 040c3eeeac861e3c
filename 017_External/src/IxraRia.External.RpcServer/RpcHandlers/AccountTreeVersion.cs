namespace IxraRia.External.RpcServer.RpcHandlers;

/// <summary>
/// Cheap identity + content-shape probe for a single account.
/// Lets callers detect "has this account's tree changed since I last cached it"
/// without pulling the whole tree.
/// </summary>
public sealed record AccountTreeVersion(
    long AccountId,
    string AccountName,
    long TreeNodesUpdatedAtUtcTicks);
