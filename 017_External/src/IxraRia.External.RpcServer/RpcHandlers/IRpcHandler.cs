namespace IxraRia.External.RpcServer.RpcHandlers;

/// <summary>
/// Marks a class that serves RPC calls; <see cref="RpcHandlerFactory"/> hands these out.
/// </summary>
public interface IRpcHandler;
