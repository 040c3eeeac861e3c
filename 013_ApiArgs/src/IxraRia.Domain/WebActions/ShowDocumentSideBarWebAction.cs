namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represent to web action that open document page with sidebar.
/// </summary>
public sealed class ShowDocumentSideBarWebAction : ShowDocumentWebAction
{
    /// <summary>
    /// Initializes new instance of <see cref="ShowDocumentSideBarWebAction"/> class.
    /// </summary>
    /// <param name="accountCode">The account code.</param>
    /// <param name="directoryId">The directory identifier.</param>
    /// <param name="documentId">The document identifier.</param>
    /// <param name="documentSideBarType">The document side bar type.</param>
    public ShowDocumentSideBarWebAction(
        string accountCode,
        long directoryId,
        long documentId,
        DocumentSideBarType documentSideBarType)
        : base(accountCode, directoryId, documentId)
    {
        SideBarType = documentSideBarType;
    }

    /// <summary>
    /// Gets the document side bar type.
    /// </summary>
    public DocumentSideBarType SideBarType { get; }

    /// <inheritdoc/>
    public override string GetAppRelativeUrl()
    {
        // The base URL already ends in a query string (?directoryId=...), so the flag is appended
        // with '&'.
        var resultUrl = base.GetAppRelativeUrl();

        // A value outside the five named members, such as a cast integer or a newly added member
        // without a case, throws NotSupportedException.
        var sideBarUrlParam = SideBarType switch
        {
            DocumentSideBarType.OpenRequestApproval => "openRequestApproval",
            DocumentSideBarType.OpenEditDocument => "openEditDocument",
            DocumentSideBarType.OpenLinkJobs => "openLinkJobs",
            DocumentSideBarType.OpenShareDocument => "openShareDocument",
            DocumentSideBarType.OpenConfigureAndSend => "openConfigureAndSend",
            _ => throw new NotSupportedException($"'{SideBarType}' is not supported."),
        };

        // The flag carries no value, e.g. clients/ab/documents/4?directoryId=2&openLinkJobs.
        return resultUrl + '&' + sideBarUrlParam;
    }
}
