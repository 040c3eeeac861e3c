/*
 * Maps each known web action type to its localized error text, and falls back to a message
 * supplied by the caller.
 */
using IxraRia.Application.Services;
using IxraRia.Presentation.Assets.Lang;

namespace IxraRia.Presentation.ViewModels.UploadsHistory;

internal static class WebActionErrors
{
    public static string GetDescription(
        WebActionType webActionType,
        string defaultMessage
    )
    {
        // Any value not listed here, including WebActionType values added later, returns
        // defaultMessage unchanged.
        return webActionType switch
        {
            WebActionType.ShowInWeb => Resources.OpenInWebErrorText,
            WebActionType.LinkToInvoice => Resources.LinkToInvoiceErrorText,
            WebActionType.RequestSignature => Resources.RequestSignatureErrorText,
            WebActionType.RequestApproval => Resources.RequestApprovalErrorText,
            WebActionType.LinkJobs => Resources.LinkJobsErrorText,
            WebActionType.ManageAccess => Resources.ManageAccessErrorText,
            WebActionType.ConfigureAndSend => Resources.ConfigureAndSendErrorText,
            _ => defaultMessage
        };
    }
}
