namespace IxraRia.Presentation.ViewModels.UploadsHistory;

/// <summary>
/// Visual status for an applied action badge shown on uploads history tiles.
/// </summary>
public enum AppliedActionStatus
{
    /// <summary>
    /// Pending is the zero value, so an unset status reads as Pending.
    /// </summary>
    Pending,
    Success,
    Danger,
    Info,
    Warning,
}
