using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Extensions;

public static class UrlCorrelationExtensions
{
    private const string CorrelationParameter = "correlation_id";

    /// <summary>
    /// The URL with the signed-in session's token id as its correlation id, so that a call sent without
    /// authorization (an error report) can be tied to the session; unchanged when no one is signed in.
    /// </summary>
    public static string AddCorrelation(this string url, IConnectionInfo connectionInfo)
    {
        var authTokenId = connectionInfo.GetAuthorizationInfo()?.AuthTokenId;

        return string.IsNullOrEmpty(authTokenId) ? url : url.AddUrlParameter(CorrelationParameter, authTokenId);
    }
}
