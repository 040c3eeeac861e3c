namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// What an open handle keeps alive in the version store: its own version, or the version its diff is staged against.
/// </summary>
public enum VersionPinRole
{
    Base,
    Diff,
}
