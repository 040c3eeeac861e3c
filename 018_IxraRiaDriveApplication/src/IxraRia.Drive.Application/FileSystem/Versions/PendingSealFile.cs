using Newtonsoft.Json;
using System.ComponentModel;
using System.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// The record on disk of a version awaiting its background seal. It lives beside the version's
/// staging file (<c>{staging}.pending</c>).
/// </summary>
[Localizable(false)]
public static class PendingSealFile
{
    /// <summary>The extension appended to a staging file's path.</summary>
    public const string Extension = ".pending";

    /// The record's format version. A record of any other version is not used.
    private const int CurrentSchemaVersion = 1;

    /// <summary>The path of the pending-seal record that belongs to a staging file.</summary>
    public static string PathFor(string stagingPath) => stagingPath + Extension;

    /// <summary>True if a version awaits sealing at this staging file.</summary>
    public static bool ExistsFor(string stagingPath) => File.Exists(PathFor(stagingPath));

    /// <summary>
    /// Records that a staging file awaits sealing. Written to a temporary file first and moved into
    /// place, so a reader never finds a half-written record.
    /// </summary>
    public static void Write(string stagingPath, PendingSeal pendingSeal)
    {
        ArgumentNullException.ThrowIfNull(pendingSeal);

        var recordPath = PathFor(stagingPath);
        // The temporary file sits in the same folder as the record, so the move renames within one
        // directory.
        var temporaryPath = recordPath + ".tmp";
        var stored = new StoredPendingSeal
                     {
                         SchemaVersion = CurrentSchemaVersion,
                         BaseVersionId = pendingSeal.BaseVersionId,
                         DocumentPath = pendingSeal.DocumentPath,
                         WrittenRanges = pendingSeal.WrittenRanges
                                                    .Select(range => new[] { range.Offset, range.Length })
                                                    .ToList()
                     };
        File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(stored));
        // Overwrite replaces any earlier record for the same staging file. A leftover .tmp from an
        // interrupted write is simply rewritten next time.
        File.Move(temporaryPath, recordPath, overwrite: true);
    }

    /// <summary>
    /// Reads the record for a staging file, or <c>null</c> if there is none or it cannot be used.
    /// </summary>
    public static PendingSeal? ReadOrNull(string stagingPath, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);

        var path = PathFor(stagingPath);
        if (!File.Exists(path)) return null;

        try
        {
            var stored = JsonConvert.DeserializeObject<StoredPendingSeal>(File.ReadAllText(path));
            // A record without a base version id is rejected even though PendingSeal allows null.
            // One malformed or negative range rejects the whole record rather than being dropped.
            if (stored is null || stored.SchemaVersion != CurrentSchemaVersion
                               || string.IsNullOrEmpty(stored.BaseVersionId)
                               || stored.WrittenRanges.Any(IsNotAByteRange))
            {
                logger.Warn("Pending seal record is not usable", path, stored?.SchemaVersion);
                return null;
            }

            // A missing document path is accepted and becomes empty.
            return new PendingSeal(stored.BaseVersionId,
                                   stored.DocumentPath ?? string.Empty,
                                   stored.WrittenRanges.Select(range => new ByteRange(range[0], range[1])).ToList());
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // Only I/O and JSON failures become null; any other exception reaches the caller.
            logger.Warn(ex, "Failed to read a pending seal record", path);
            return null;
        }
    }

    /// <summary>
    /// A zero length passes, so empty ranges can be stored and read back.
    /// </summary>
    private static bool IsNotAByteRange(long[] range) => range.Length != 2 || range[0] < 0 || range[1] < 0;

    /// The record as it is stored. Each written range is a two-element array (offset, length).
    private sealed class StoredPendingSeal
    {
        public int SchemaVersion { get; set; }

        public string? BaseVersionId { get; set; }

        public string? DocumentPath { get; set; }

        public List<long[]> WrittenRanges { get; set; } = [];
    }
}
