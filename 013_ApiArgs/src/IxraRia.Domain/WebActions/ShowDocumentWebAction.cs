namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represent to web action that open document page.
/// </summary>
public class ShowDocumentWebAction : IWebAction
{
    /// <summary>
    /// Initializes new instance of <see cref="ShowDocumentWebAction"/> class.
    /// </summary>
    /// <param name="accountCode">The account code.</param>
    /// <param name="directoryId">The directory identifier.</param>
    /// <param name="documentId">The document identifier.</param>
    public ShowDocumentWebAction(
        string accountCode,
        long directoryId,
        long documentId)
    {
        AccountCode = accountCode;
        DirectoryId = directoryId;
        DocumentId = documentId;
    }

    /// <summary>
    /// Gets the account code.
    /// </summary>
    public string AccountCode { get; }

    /// <summary>
    /// Gets the directory identifier.
    /// </summary>
    public long DirectoryId { get; }

    /// <summary>
    /// Gets the document identifier.
    /// </summary>
    public long DocumentId { get; }

    /// <inheritdoc/>
    public virtual string GetAppRelativeUrl()
    {
        // Subclasses append parameters with '&', so this URL must keep ending in a query string.
        // For example, code ab, directory 2 and document 4 give
        // clients/ab/documents/4?directoryId=2.
        return $"clients/{AccountCode}/documents/{DocumentId}?directoryId={DirectoryId}";
    }
}
