namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// What a staged, not yet sealed version holds: a local write, a download, or a diff over another version.
/// </summary>
public enum VersionStagingKind
{
    Write,
    Download,
    Diff,
}
