namespace IxraRia.Presentation.ViewModels.UploadsHistory;

/// <summary>
/// Canonical actions that can be applied to an upload.
/// </summary>
public enum AppliedActionType
{
    /// <summary>
    /// RequestSignature is the zero value, so an unset type reads as it.
    /// </summary>
    RequestSignature,
    RequestApproval,
    LinkToInvoice,
    NotifyClient,
    LinkToJobs,
    TaxReturn,
}
