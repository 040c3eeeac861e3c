namespace IxraRia.Presentation.ViewModels.UploadsHistory;

/// <summary>
/// Client notification channel state for the upload detail page.
/// </summary>
public enum ClientNotificationStatus
{
    /// <summary>
    /// NotRequested is the zero value, so an unset status reads as it.
    /// </summary>
    NotRequested,
    Pending,
    Notified,
}
