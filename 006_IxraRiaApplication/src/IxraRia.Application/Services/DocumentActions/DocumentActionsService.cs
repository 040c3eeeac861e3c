using IxraRia.Application.Interfaces;
using IxraRia.Common.Logging;

namespace IxraRia.Application.Services;

internal sealed class DocumentActionsService : IDocumentActionsService
{
    private readonly IDataAccessWrapper _dataAccessWrapper;
    private readonly ILogger _logger = LogManager.GetLogger();

    public DocumentActionsService(IDataAccessWrapper dataAccessWrapper)
    {
        _dataAccessWrapper = dataAccessWrapper;
    }

    public async Task<long> CreateTaxReturn(long accountId, long documentId)
    {
        var taxReturnId = await _dataAccessWrapper.GetTaxReturnClient().CreateTaxReturn(accountId, documentId)
            .ConfigureAwait(false);
        _logger.Info("Tax return created", accountId, documentId, taxReturnId);
        return taxReturnId;
    }
}
