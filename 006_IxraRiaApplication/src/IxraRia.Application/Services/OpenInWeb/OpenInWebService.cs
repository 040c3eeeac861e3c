using System.Diagnostics;
using IxraRia.Analytics;
using IxraRia.Application.Interfaces;
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Domain.ApiArgs;
using IxraRia.Domain.WebActions;

namespace IxraRia.Application.Services;

/// <summary>
/// Opens a document action of the web app in the browser, signed in: the backend turns the action into a
/// one-time sign-in link.
/// </summary>
internal sealed class OpenInWebService : IOpenInWebService
{
    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ILogger _logger = LogManager.GetLogger();

    public OpenInWebService(IDataAccessWrapper dataAccessWrapper)
    {
        _dataAccessWrapper = dataAccessWrapper;
    }

    public async Task ExecuteOpenInWeb(long accountId, long documentId, long directoryId, WebActionType webActionType)
    {
        await OpenAsync(webActionType, accountCode => webActionType switch
        {
            WebActionType.RequestSignature => new RequestSignatureWebAction(accountId, documentId),
            WebActionType.ShowInWeb => new ShowDocumentWebAction(accountCode, directoryId, documentId),
            WebActionType.LinkJobs => SideBar(accountCode, DocumentSideBarType.OpenLinkJobs),
            WebActionType.ManageAccess => SideBar(accountCode, DocumentSideBarType.OpenShareDocument),
            WebActionType.RequestApproval => SideBar(accountCode, DocumentSideBarType.OpenRequestApproval),
            WebActionType.LinkToInvoice => SideBar(accountCode, DocumentSideBarType.OpenEditDocument),
            WebActionType.ConfigureAndSend => SideBar(accountCode, DocumentSideBarType.OpenConfigureAndSend),
            WebActionType.OpenMultiDocDelivery => new OpenMultiDocDeliveryWebAction(accountCode, [documentId]),
            _ => throw new NotSupportedException($"'{webActionType}' is not opened for a document."),
        }, accountId).ConfigureAwait(false);

        switch (webActionType)
        {
            case WebActionType.RequestSignature:
                ApplicationAnalytics.Service?.LogSignatureRequested();
                break;
            case WebActionType.LinkJobs:
                ApplicationAnalytics.Service?.LogLinkToJob();
                break;
            case WebActionType.LinkToInvoice:
                ApplicationAnalytics.Service?.LogLockToInvoice();
                break;
        }

        IWebAction SideBar(string accountCode, DocumentSideBarType sideBarType) =>
            new ShowDocumentSideBarWebAction(accountCode, directoryId, documentId, sideBarType);
    }

    public Task OpenTaxReturnPage(long accountId, long taxReturnId) =>
        OpenAsync(WebActionType.ShowTaxReturn, accountCode => new ShowTaxReturnWebAction(accountCode, taxReturnId), accountId);

    public Task OpenMultiDocDeliveryPageAsync(long accountId, IReadOnlyCollection<long> documentIds) =>
        OpenAsync(WebActionType.OpenMultiDocDelivery, accountCode => new OpenMultiDocDeliveryWebAction(accountCode, documentIds), accountId);

    private async Task OpenAsync(WebActionType webActionType, Func<string, IWebAction> createAction, long accountId)
    {
        var actionName = webActionType.GetDescription() ?? webActionType.ToString();
        try
        {
            var account = await _dataAccessWrapper.GetAccountClient()
                .GetAccount(new GetSingleAccountArgs(accountId, false)).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Account '{accountId}' was not found.");

            var url = await _dataAccessWrapper.GetOpenInWebClient()
                .GenerateWebActionUrl(createAction(account.Code)).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No web address was made for '{actionName}'.");

            _logger.Info("Opening the web app", actionName, accountId);
            using var process = Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            ApplicationAnalytics.Service?.LogWebAction(actionName, true);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to open the web app.", actionName, accountId);
            ApplicationAnalytics.Service?.LogWebAction(actionName, false);
            throw;
        }
    }
}
