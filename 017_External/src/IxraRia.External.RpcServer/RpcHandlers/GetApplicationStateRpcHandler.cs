/*
 * Flattens the provider's current application state into strings for RPC callers: auth state,
 * optional auth error code and key, and network state.
 */
using IxraRia.Application.ApplicationState;

namespace IxraRia.External.RpcServer.RpcHandlers;

public class GetApplicationStateRpcHandler(IAppStateProvider appStateProvider) : IRpcHandler
{
    public Task<ApplicationStateInfo> GetApplicationState()
    {
        var state = appStateProvider.CurrentState;
        
        var authState = state.AuthInfo.State.ToString();
        // Error code and key stay null when there is no error info.
        var authErrorCode = state.AuthInfo?.ErrorInfo?.ErrorCode?.ToString();
        var authErrorKey = state.AuthInfo?.ErrorInfo?.ErrorKey;
        var networkState = state.NetworkState.ToString();

        var result =  new ApplicationStateInfo(authState, authErrorCode, authErrorKey, networkState);
        return Task.FromResult(result);
    }
}
