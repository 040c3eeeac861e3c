namespace IxraRia.Domain.WebActions;

/// <summary>
/// Web action that opens the document delivery sidebar for multiple documents.
/// </summary>
public sealed class OpenMultiDocDeliveryWebAction : IWebAction
{
    public OpenMultiDocDeliveryWebAction(string accountCode, IReadOnlyCollection<long> documentIds)
    {
        AccountCode = accountCode;
        DocumentIds = documentIds;
    }

    public string AccountCode { get; }
    public IReadOnlyCollection<long> DocumentIds { get; }

    public string GetAppRelativeUrl()
    {
        // Ids are joined with commas, e.g. {5, 9} gives documentIds=5,9. An empty collection
        // yields documentIds= with nothing after it.
        var ids = string.Join(',', DocumentIds);
        return $"clients/{AccountCode}/documents?documentIds={ids}&openDeliverySidebar=true";
    }
}
