/*
 * Reports the application initializer's IsInitialized flag to RPC callers.
 */
using IxraRia.Application.Initialization;

namespace IxraRia.External.RpcServer.RpcHandlers;

public sealed class GetInitializationStateRpcHandler(IApplicationInitializer initializer) : IRpcHandler
{
    public bool IsInitialized() => initializer.IsInitialized;
}
