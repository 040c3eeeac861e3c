/*
 * Carries auth and network state as strings, with optional auth error details.
 */
#nullable enable

namespace IxraRia.External.RpcServer.RpcHandlers;

public record ApplicationStateInfo(string AuthState, string? AuthErrorCode, string? AuthErrorKey, string NetworkState);
