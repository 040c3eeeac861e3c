namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represent to web action that open the request signature page.
/// </summary>
public sealed class RequestSignatureWebAction : IWebAction
{
    /// <summary>
    /// Initializes new instance of <see cref="RequestSignatureWebAction"/> class.
    /// </summary>
    /// <param name="accountId">The account identifier.</param>
    /// <param name="documentId">The document identifier.</param>
    public RequestSignatureWebAction(long accountId, long documentId)
    {
        AccountId = accountId;
        DocumentId = documentId;
    }

    /// <summary>
    /// Gets account identifier.
    /// </summary>
    public long AccountId { get; }

    /// <summary>
    /// Gets document identifier.
    /// </summary>
    public long DocumentId { get; }

    /// <summary>
    /// Gets the analytics name.
    /// </summary>
    public string AnalyticsName => "action_signatures";

    /// <inheritdoc/>
    public string GetAppRelativeUrl()
    {
        // Unlike the client pages, this path starts at documents and passes the account as
        // client_id. For example, document 7 and account 3 give
        // documents/7/signature/new?client_id=3.
        return $"documents/{DocumentId}/signature/new?client_id={AccountId}";
    }
}
