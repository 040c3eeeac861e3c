namespace IxraRia.Presentation.ViewModels.Uploads;

/// <summary>
/// Which dataset the upload account picker is rendering.
/// </summary>
public enum AccountSource
{
    /// <summary>
    /// Remote is the zero value, so an unset source reads as Remote.
    /// </summary>
    Remote,
    LocalRecent,
}
