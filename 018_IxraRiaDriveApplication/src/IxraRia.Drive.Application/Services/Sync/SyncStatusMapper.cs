namespace IxraRia.Drive.Application.Services.Sync;

using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Maps a file tree node's content sync state to the <see cref="SyncStatus"/> presented to the user.
/// A directory that reports no error and is logically - but not physically - synced with the cloud is
/// <see cref="SyncStatus.Syncing"/> until its listing updates get applied.
/// </summary>
public static class SyncStatusMapper
{
    private static readonly ILogger Logger = LogManager.GetLogger();

    /// <summary>
    /// Maps a file tree node, type-safely (<see cref="IFileNode"/> alone cannot tell a directory from a document).
    /// </summary>
    public static SyncStatus FromNode(IFileNode node)
    {
        // Error flags are checked first, so an error wins over any other combination of flags.
        if (node.ContentState.HasFlag(ContentSyncStates.Error) || node.ContentState.HasFlag(ContentSyncStates.ValidationError))
        {
            return SyncStatus.Error;
        }

        // This is equality, not HasFlag: Synced combined with any other flag falls through to the
        // checks below.
        if (node.ContentState == ContentSyncStates.Synced)
        {
            return IsCloudDirectoryListingPending(node) ? SyncStatus.Syncing : SyncStatus.Synced;
        }

        // When a node has both local and remote changes, it reports Uploading.
        if (node.ContentState.HasFlag(ContentSyncStates.ChangedLocally))
        {
            return SyncStatus.Uploading;
        }

        if (node.ContentState.HasFlag(ContentSyncStates.ChangedRemotely))
        {
            return SyncStatus.NotSynced;
        }

        Logger.Warn("Unable to resolve sync status", node.Path, node.ContentState);
        return SyncStatus.Unknown;
    }

    /// <summary>
    /// A directory is logically synced with its cloud twin as soon as its <see cref="DirectoryNode.ContentState"/> is empty, but it stays
    /// listing-pending until at least one listing has been applied onto its children.
    /// </summary>
    private static bool IsCloudDirectoryListingPending(IFileNode node) =>
        node is DirectoryNode { CloudId: not null } directory && directory.CloudTreeUpdatedAt == default;
}
