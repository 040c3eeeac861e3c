namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Represents the state of content synchronization for a file or directory, using flags to indicate
/// multiple possible conditions simultaneously.
/// </summary>
/// <remarks>This enumeration allows combining multiple state values using bitwise operators to
/// indicate complex synchronization scenarios. Commonly used to track conflicts, errors, or the need for user action
/// during file synchronization.</remarks>
[Flags]
public enum ContentSyncStates
{
    /// <summary>
    /// Synced is zero and means no flag is set. Test it with equality, since HasFlag(Synced) is
    /// true for every value.
    /// </summary>
    Synced = 0,
    ChangedLocally = 1 << 0,
    ChangedRemotely = 1 << 1,
    Error = 1 << 2,
    ValidationError = 1 << 3,
}
