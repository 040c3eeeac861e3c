/*
 * Resolves RPC handlers. GetRpcHandler takes them from the global service container, while
 * TryGetLoginScopedRpcHandler asks the login scope and reports whether one was found.
 */
using System.Diagnostics.CodeAnalysis;
using IxraRia.Application.Services;
using IxraRia.Common.DependencyInjection;

namespace IxraRia.External.RpcServer.RpcHandlers;

/// <summary>
/// Creates RPC handlers
/// </summary>
public sealed class RpcHandlerFactory
{
    public THandler GetRpcHandler<THandler>()
        where THandler : IRpcHandler
    {
        return ServiceContainer.Get<THandler>();
    }

    /// <summary>
    /// When this returns false, handler may be null, so callers must check the result before using
    /// it.
    /// </summary>
    public bool TryGetLoginScopedRpcHandler<THandler>([NotNullWhen(true)] out THandler? handler)
        where THandler : class, IRpcHandler
    {
        return LoginScope.TryGet(out handler);
    }
}
