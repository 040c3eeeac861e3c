namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// Why a document left the tree and went to the trash.
/// </summary>
public enum TrashReason
{
    /// <summary>The user deleted it on this machine.</summary>
    DeletedLocally,

    /// <summary>The server no longer lists it.</summary>
    GoneFromServer,

    /// <summary>A change of it was rolled back.</summary>
    RolledBack,

    /// <summary>Another document took its place on this machine.</summary>
    OverwrittenLocally,

    /// <summary>It was deleted in the cloud.</summary>
    CloudDeleted,

    /// <summary>A document of the server replaced it.</summary>
    Replaced,
}
