namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Which credit lane a directory enumeration counts down:
/// the self-interested one drives its attributed changes
/// and is the last to degrade, the other one heals strictly single.
/// </summary>
internal enum RefreshLane
{
    /// <summary>
    /// Internal, unlike the other enums here. Enumerated is zero and so is the default lane.
    /// </summary>
    Enumerated,
    Healing,
}
