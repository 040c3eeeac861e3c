using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IxraRia.Common.Crypto;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree.Journal;

namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// Salvages the node identities out of a tree file that failed its integrity check -
/// above all the persisted <see cref="Guid"/> that serves as the node's local identity -
/// before the tree is rebuilt from empty.
/// </summary>
public sealed class TreeRebuildIdentityCapture : IDataSchemeMismatchObserver
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly ITreeIdentitySnapshotStore _snapshotStore;

    public TreeRebuildIdentityCapture(ITreeIdentitySnapshotStore snapshotStore)
    {
        ArgumentNullException.ThrowIfNull(snapshotStore);

        _snapshotStore = snapshotStore;
    }

    /// <summary>
    /// Extracts the identity snapshot from a tree payload that a different encryption
    /// layout sealed. The node identities are read straight out of its
    /// <c>Data</c> object without involving the encryption layer at all.
    /// </summary>
    public static TreeIdentitySnapshot BuildSnapshot(string json, int? dataSchemeVersion)
    {
        // Malformed JSON throws here, and a missing Data object throws below. Either way
        // OnSchemeMismatch saves nothing, so any earlier snapshot stays.
        JObject root = JObject.Parse(json);
        if (root["Data"] is not JObject data)
        {
            throw new InvalidOperationException("Tree file carries no 'Data' object to salvage identities from.");
        }

        // Data.Count is only a capacity hint; skipped entries leave the list shorter.
        List<NodeIdentity> nodes = new(data.Count);
        foreach (var property in data.Properties())
        {
            // Entries that are not objects cannot hold identity fields.
            if (property.Value is not JObject nodeData)
            {
                continue;
            }

            // A node with no LocalId, or with Guid.Empty, has no identity worth recovering.
            if (nodeData["LocalId"]?.ToObject<Guid?>() is not { } localId || localId == Guid.Empty)
            {
                continue;
            }

            nodes.Add(new NodeIdentity
            {
                LocalId = localId,
                CloudId = nodeData["CloudId"]?.ToObject<long?>(),
                Path = property.Name,
                IsDocument = nodeData["IsDocument"]?.ToObject<bool?>() ?? false,
                ContentSyncState = nodeData["ContentState"]?.ToObject<int?>(),
                CloudUpdatedAt = nodeData["CloudUpdatedAt"]?.ToObject<DateTime?>(),
            });
        }

        return new TreeIdentitySnapshot
        {
            SourceDataSchemeVersion = dataSchemeVersion,
            Nodes = nodes,
        };
    }

    /// <summary>
    /// Salvages the identities and writes the snapshot. The snapshot's own write is
    /// crash-safe (tmp + atomic move), so a process killed mid-salvage leaves either the
    /// previous snapshot or none at all - never a half-written one.
    /// </summary>
    public void OnSchemeMismatch(string json, int? dataSchemeVersion)
    {
        TreeIdentitySnapshot snapshot = BuildSnapshot(json, dataSchemeVersion);
        // Reached only when BuildSnapshot succeeded, so a failed salvage never replaces an
        // existing snapshot.
        _snapshotStore.Save(snapshot);

        _logger.Info($"Salvaged node identities before the tree rebuild", snapshot.Nodes.Count, dataSchemeVersion);
    }
}
