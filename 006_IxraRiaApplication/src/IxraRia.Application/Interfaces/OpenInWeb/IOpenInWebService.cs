using IxraRia.Application.Services;

namespace IxraRia.Application.Interfaces;

public interface IOpenInWebService
{
    /// <summary>
    /// The action is chosen by WebActionType, whose Description text names the web action.
    /// </summary>
    Task ExecuteOpenInWeb(long accountId, long documentId, long directoryId, WebActionType webActionType);

    /// <summary>
    /// Opens the tax return description page in the browser without requiring a cached directory.
    /// URL: action_tax_return_delivery/{accountId}/{taxReturnId}
    /// </summary>
    Task OpenTaxReturnPage(long accountId, long taxReturnId);

    /// <summary>
    /// Several documents of one account are opened together.
    /// </summary>
    Task OpenMultiDocDeliveryPageAsync(long accountId, IReadOnlyCollection<long> documentIds);
}
