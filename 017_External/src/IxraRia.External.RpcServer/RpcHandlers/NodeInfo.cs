/*
 * Wraps a single SyncStatus value in an immutable, value-compared record.
 */
using IxraRia.Drive.Application.Services.Sync;

namespace IxraRia.External.RpcServer.RpcHandlers;

public record NodeInfo(SyncStatus SyncStatus);
