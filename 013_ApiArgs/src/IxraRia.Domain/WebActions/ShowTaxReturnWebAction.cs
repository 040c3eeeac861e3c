namespace IxraRia.Domain.WebActions;

/// <summary>
/// Represent to web action that open document of tax return.
/// </summary>
public sealed class ShowTaxReturnWebAction : IWebAction
{
    /// <summary>
    /// Initializes new instance of <see cref="ShowTaxReturnWebAction"/> class.
    /// </summary>
    /// <param name="accountCode">The account code.</param>
    /// <param name="taxReturnId">The tax return identifier.</param>
    public ShowTaxReturnWebAction(string accountCode, long taxReturnId)
    {
        AccountCode = accountCode;
        TaxReturnId = taxReturnId;
    }

    /// <summary>
    /// Gets the account code.
    /// </summary>
    public string AccountCode { get; }

    /// <summary>
    /// Gets the tax return identifier.
    /// </summary>
    public long TaxReturnId { get; }

    /// <inheritdoc/>
    public string GetAppRelativeUrl()
    {
        // Unlike ShowDocumentWebAction, this URL has no query string, e.g. code ab and tax return
        // 12 give clients/ab/documents/tax_return_delivery/12.
        return $"clients/{AccountCode}/documents/tax_return_delivery/{TaxReturnId}";
    }
}
