/*
 * Sends user feedback through the API wrapper and turns any failure into a logged false result
 * instead of an exception.
 */
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Interfaces;
using IxraRia.Domain.ApiArgs;

namespace IxraRia.DataAccess.Clients;

internal class FeedbackClient : ClientBase, IFeedbackClient
{
    private readonly ILogger _logger = LogManager.GetLogger();

    internal FeedbackClient(IConnectionInfo connectionState, IApiCallWrapper apiCallCallWrapper) :
        base(connectionState, apiCallCallWrapper)
    {
    }

    /// <summary>
    /// Returns true only when the call completes; every exception is caught, logged and reported as
    /// false.
    /// </summary>
    public async Task<bool> SendFeedback(SendFeedbackArgs sendFeedbackArgs)
    {
        try
        {
            await ApiCallWrapper.ExecuteApiCall(x => x.SendFeedback(sendFeedbackArgs));
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }

        return true;
    }
}
