namespace IxraRia.Drive.Application.Interfaces;

/// <summary>
/// Outcome of deleting one cloud document through <see cref="IDriveEntryActionsService"/>.
/// </summary>
public enum DriveEntryDeleteResult
{
    Deleted,
    /// <summary>The document was gone already (the server does not know it).</summary>
    NotFound,
    Protected,
    Failed,
}
