namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// How long the backup versions of a document are kept, and how many of them a document keeps.
/// </summary>
public sealed class VersionRetentionPolicy
{
    /// <summary>
    /// By default a document keeps a single backup version.
    /// </summary>
    public const int DefaultMaxBackupVersionsPerDocument = 1;

    /// <summary>
    /// The default time a document's backup versions are kept.
    /// </summary>
    public static readonly TimeSpan DefaultBackupTtl = TimeSpan.FromDays(15);

    public VersionRetentionPolicy(TimeSpan? backupTtl = null,
                                  int? maxBackupVersionsPerDocument = null)
    {
        BackupTtl = backupTtl ?? DefaultBackupTtl;
        MaxBackupVersionsPerDocument = maxBackupVersionsPerDocument ?? DefaultMaxBackupVersionsPerDocument;

        // Checked after the defaults are applied, so only caller values can fail. Zero is accepted
        // for both the TTL and the count.
        if (BackupTtl < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(backupTtl));
        if (MaxBackupVersionsPerDocument < 0) throw new ArgumentOutOfRangeException(nameof(maxBackupVersionsPerDocument));
    }

    /// <summary>
    /// How long a document's backup versions are kept.
    /// </summary>
    public TimeSpan BackupTtl { get; }

    /// <summary>
    /// How many backup versions of one document are kept.
    /// </summary>
    public int MaxBackupVersionsPerDocument { get; }

    public override string ToString() => $"backup TTL {BackupTtl.TotalDays:0.##} d, {MaxBackupVersionsPerDocument} backup version(s) per document";
}
