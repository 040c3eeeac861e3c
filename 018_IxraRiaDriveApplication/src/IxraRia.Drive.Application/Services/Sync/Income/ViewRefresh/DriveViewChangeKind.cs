namespace IxraRia.Drive.Application.Services.Sync.Income.ViewRefresh;

/// <summary>
/// The semantic a drive-tree listing applies when a directory's children
/// are reconciled.
/// </summary>
public enum DriveViewChangeKind
{
    /// <summary>A node appeared that the view has no row for.</summary>
    Appeared = 0,
    /// <summary>A displayed node is no longer a child.</summary>
    Vanished = 1,
    /// <summary>A displayed node's label or location changed.</summary>
    Renamed = 2,
    /// <summary>A displayed node settled in place (sync-status refresh).</summary>
    Updated = 3,
}
