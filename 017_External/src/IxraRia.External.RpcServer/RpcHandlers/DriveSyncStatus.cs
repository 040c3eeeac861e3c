/*
 * Pairs the incoming and outgoing sync service statuses into one RPC result.
 */
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.External.RpcServer.RpcHandlers;

public record DriveSyncStatus(SyncServiceStatus IncomeSyncStatus, SyncServiceStatus OutcomeSyncStatus);
