namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represents type of document side bar.
/// </summary>
public enum DocumentSideBarType
{
    /// <summary>
    /// Request approval side bar.
    /// </summary>
    OpenRequestApproval,

    /// <summary>
    /// Edit document side bar.
    /// </summary>
    OpenEditDocument,

    /// <summary>
    /// Link jobs side bar.
    /// </summary>
    OpenLinkJobs,

    /// <summary>
    /// Share document side bar.
    /// </summary>
    OpenShareDocument,

    /// <summary>
    /// Configure and send side bar.
    /// </summary>
    OpenConfigureAndSend,
}
