/*
 * Writes and reads one TreeIdentitySnapshot as JSON at the path given by the settings. Save writes
 * a sibling .tmp file and then moves it over the target, so readers find either the old file or
 * the new one, never a partial write. TryLoad returns null for a missing file, for unreadable
 * JSON, or for a schema version other than the current one, and logs the last two cases.
 */
using Newtonsoft.Json;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.FileSystem.FileTree.Rebuild;

/// <summary>
/// Keeps the identity snapshot as a plain JSON file. Unlike the tree file it is not
/// encrypted, so it stays readable when the encrypted tree file is damaged.
/// </summary>
public sealed class TreeIdentitySnapshotStore : ITreeIdentitySnapshotStore
{
    private readonly ILogger _logger = LogManager.GetLogger();

    private readonly string _snapshotFilePath;

    public TreeIdentitySnapshotStore(DriveApplicationSettings driveApplicationSettings)
    {
        ArgumentNullException.ThrowIfNull(driveApplicationSettings);

        _snapshotFilePath = driveApplicationSettings.TreeRebuildSnapshotFilePath;
    }

    public void Save(TreeIdentitySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        string temporaryFilePath = _snapshotFilePath + ".tmp";
        File.WriteAllText(temporaryFilePath, JsonConvert.SerializeObject(snapshot));
        // Overwrite is needed once a snapshot exists; otherwise every later save would throw.
        File.Move(temporaryFilePath, _snapshotFilePath, overwrite: true);

        _logger.Info($"Tree identity snapshot saved", snapshot.Nodes.Count, snapshot.SourceDataSchemeVersion);
    }

    public TreeIdentitySnapshot? TryLoad()
    {
        if (!File.Exists(_snapshotFilePath))
        {
            return null;
        }

        try
        {
            TreeIdentitySnapshot? snapshot = JsonConvert.DeserializeObject<TreeIdentitySnapshot>(
                File.ReadAllText(_snapshotFilePath));
            // A JSON null literal yields a null snapshot, whose null version also fails this
            // check.
            if (snapshot?.SchemaVersion != TreeIdentitySnapshot.CurrentSchemaVersion)
            {
                _logger.Warn($"Tree identity snapshot has an unknown schema", snapshot?.SchemaVersion, _snapshotFilePath);
                return null;
            }
            return snapshot;
        }
        catch (JsonException ex)
        {
            _logger.Error(ex, $"Failed to read the tree identity snapshot", _snapshotFilePath);
            return null;
        }
    }
}
