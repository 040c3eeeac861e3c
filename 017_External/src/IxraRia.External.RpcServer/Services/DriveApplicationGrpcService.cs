/*
 * Exposes drive operations over gRPC: state, mount path, mount and unmount, pausing, resuming and
 * reporting sync, per-path node info and account tree versions. Each call takes the matching
 * handler from RpcHandlerFactory and maps its result into generated messages. All of them pass
 * through InvokeRpcHandler, which keeps handler-raised RpcExceptions as they are and turns any
 * other exception into an Internal status. GetNodeInfo is the one call that reports "no answer" in
 * the message itself: it replies with HasResult false when no login-scoped handler is available or
 * the path has no info. The two enum mappers throw on values they do not list, and the wrapper
 * then reports those as Internal.
 */
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.Services.Sync;
using IxraRia.External.RpcServer.Generated;
using IxraRia.External.RpcServer.RpcHandlers;
using Grpc.Core;

namespace IxraRia.External.RpcServer.Services;

internal sealed class DriveApplicationGrpcService : DriveApplicationService.DriveApplicationServiceBase
{
    private readonly ILogger _logger;
    private readonly RpcHandlerFactory _rpcHandlerFactory;

    /// <summary>
    /// Both dependencies are checked here, so a missing logger or factory fails at construction
    /// instead of on the first call.
    /// </summary>
    public DriveApplicationGrpcService(ILogger logger, RpcHandlerFactory rpcHandlerFactory)
    {
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentNullException.ThrowIfNull(rpcHandlerFactory);
        _logger = logger;
        _rpcHandlerFactory = rpcHandlerFactory;
    }

    public override async Task<DriveStateResponse> GetState(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("State request received");
        return await InvokeRpcHandler(async () =>
        {
            DriveApplicationRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<DriveApplicationRpcHandler>();
            DriveStateResponse response = new DriveStateResponse();
            // The handler's state is assigned directly to the response's State field.
            response.State = await rpcHandler.GetState();
            return response;
        });
    }

    public override async Task<MountPathResponse> GetMountPath(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("Get mount path request received");
        return await InvokeRpcHandler(async () =>
        {
            DriveApplicationRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<DriveApplicationRpcHandler>();
            MountPathResponse response = new MountPathResponse();
            // The path from the handler is assigned directly to the response's Path field.
            response.Path = await rpcHandler.GetMountPath();
            return response;
        });
    }

    public override async Task<EmptyMessage> Mount(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("Mount request received");
        return await InvokeRpcHandler(async () =>
        {
            DriveApplicationRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<DriveApplicationRpcHandler>();
            await rpcHandler.Mount();
            return new EmptyMessage();
        });
    }

    public override async Task<EmptyMessage> Unmount(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("Unmount request received");
        return await InvokeRpcHandler(async () =>
        {
            DriveApplicationRpcHandler rpcHandler = _rpcHandlerFactory.GetRpcHandler<DriveApplicationRpcHandler>();
            await rpcHandler.Unmount();
            return new EmptyMessage();
        });
    }

    public override async Task<EmptyMessage> PauseSync(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("PauseSync request received");

        return await InvokeRpcHandler(async () =>
        {
            DriveSyncControlRpcHandler handler = _rpcHandlerFactory.GetRpcHandler<DriveSyncControlRpcHandler>();
            // The call's cancellation token is forwarded; gRPC signals it when the client cancels
            // or the deadline passes. A cancellation exception raised from it is not an
            // RpcException, so the wrapper reports it as Internal.
            await handler.PauseSync(context.CancellationToken);
            return new EmptyMessage();
        });
    }

    public override async Task<EmptyMessage> ResumeSync(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("ResumeSync request received");

        return await InvokeRpcHandler(async () =>
        {
            DriveSyncControlRpcHandler handler = _rpcHandlerFactory.GetRpcHandler<DriveSyncControlRpcHandler>();
            // Uses the same handler type and the same token forwarding as PauseSync.
            await handler.ResumeSync(context.CancellationToken);
            return new EmptyMessage();
        });
    }

    public override async Task<NodeInfoResponse> GetNodeInfo(NodeInfoRequest request, ServerCallContext context)
    {
        // This check runs before the wrapper, so a null request escapes as ArgumentNullException
        // and is not converted to Internal here.
        ArgumentNullException.ThrowIfNull(request);

        _logger.Trace("NodeInfo request received", request);

        return await InvokeRpcHandler<NodeInfoResponse>(async () =>
        {
            GetNodeInfoRpcHandler? handler;
            // If the factory cannot supply a login-scoped handler, the reply is an empty result
            // rather than an error.
            if (!_rpcHandlerFactory.TryGetLoginScopedRpcHandler(out handler))
            {
                return NoNodeInfo();
            }

            // The request path is passed through unchanged; a null reply means the handler has no
            // info for that path.
            RpcHandlers.NodeInfo? fileSystemInfo = await handler.GetNodeInfo(request.Path);

            if (fileSystemInfo is null)
            {
                return NoNodeInfo();
            }

            // Only the sync status is copied into the wire node info.
            var nodeInfo = new Generated.NodeInfo
            {
                SyncStatus = ToNodeSyncStatus(fileSystemInfo.SyncStatus)
            };

            // HasResult true tells the client that Result is meaningful; the two NoNodeInfo
            // replies leave it false.
            return new NodeInfoResponse
            {
                HasResult = true,
                Result = nodeInfo
            };
        });
    }

    public override async Task<GetSyncStatusResponse> GetSyncStatus(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("GetSyncStatus request received");

        return await InvokeRpcHandler(async () =>
        {
            DriveSyncControlRpcHandler handler = _rpcHandlerFactory.GetRpcHandler<DriveSyncControlRpcHandler>();
            // The incoming and outgoing worker states are mapped separately with the same enum
            // mapper.
            DriveSyncStatus syncStatus = await handler.GetSyncStatus();

            return new GetSyncStatusResponse
            {
                IncomeSyncStatus = ToDriveSyncWorkerStatus(syncStatus.IncomeSyncStatus),
                OutcomeSyncStatus = ToDriveSyncWorkerStatus(syncStatus.OutcomeSyncStatus)
            };
        });
    }

    public override async Task<AccountTreeVersionsResponse> GetAccountTreeVersions(EmptyMessage request, ServerCallContext context)
    {
        _logger.Trace("GetAccountTreeVersions request received");

        return await InvokeRpcHandler(async () =>
        {
            GetAccountTreeVersionsRpcHandler handler = _rpcHandlerFactory.GetRpcHandler<GetAccountTreeVersionsRpcHandler>();
            IReadOnlyList<RpcHandlers.AccountTreeVersion> accounts = await handler.GetAccountTreeVersions();
            AccountTreeVersionsResponse response = new AccountTreeVersionsResponse();
            // Each account is projected field by field into the generated type, with the ticks
            // value copied unchanged. An empty list gives an empty Accounts field.
            response.Accounts.AddRange(accounts.Select(account => new Generated.AccountTreeVersion
            {
                AccountId = account.AccountId,
                AccountName = account.AccountName,
                TreeNodesUpdatedAtUtcTicks = account.TreeNodesUpdatedAtUtcTicks
            }));
            return response;
        });
    }

    /// <summary>
    /// Several domain states share one wire value: Error, Syncing and NotSynced all become
    /// NotSynced. Unknown, Synced and Uploading map one to one. For example, a file in Syncing
    /// reports NotSynced to the client. Any unlisted value throws ArgumentOutOfRangeException,
    /// which GetNodeInfo's wrapper turns into Internal.
    /// </summary>
    internal static NodeSyncStatus ToNodeSyncStatus(SyncStatus status)
    {
        return status switch
        {
            SyncStatus.Error => NodeSyncStatus.NotSynced,
            SyncStatus.Syncing => NodeSyncStatus.NotSynced,
            SyncStatus.Unknown => NodeSyncStatus.Unknown,
            SyncStatus.Synced => NodeSyncStatus.Synced,
            SyncStatus.NotSynced => NodeSyncStatus.NotSynced,
            SyncStatus.Uploading => NodeSyncStatus.Uploading,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null),
        };
    }

    /// <summary>
    /// Builds the reply used both when no handler is available and when the path has no info.
    /// </summary>
    private static NodeInfoResponse NoNodeInfo()
    {
        return new NodeInfoResponse
        {
            HasResult = false
        };
    }

    /// <summary>
    /// Maps the three sync-service states to their wire counterparts; any other value throws, which
    /// GetSyncStatus's wrapper turns into Internal.
    /// </summary>
    private DriveSyncWorkerStatus ToDriveSyncWorkerStatus(Drive.Application.Interfaces.SyncServiceStatus status)
    {
        return status switch
        {
            Drive.Application.Interfaces.SyncServiceStatus.Idle => DriveSyncWorkerStatus.Idle,
            Drive.Application.Interfaces.SyncServiceStatus.InProgress => DriveSyncWorkerStatus.InProgress,
            Drive.Application.Interfaces.SyncServiceStatus.Paused => DriveSyncWorkerStatus.Paused,
            _ => throw new ArgumentOutOfRangeException(nameof(status), status, null)
        };
    }

    /// <summary>
    /// Handler-raised RpcExceptions are logged as warnings and rethrown unchanged. Every other
    /// exception is logged as an error and rethrown as StatusCode.Internal, carrying its message
    /// and the original exception. The await has no ConfigureAwait.
    /// </summary>
    private async Task<TResult> InvokeRpcHandler<TResult>(Func<Task<TResult>> asyncRpcHandler)
    {
        try
        {
            return await asyncRpcHandler();
        }
        catch (RpcException ex)
        {
            _logger.Warn(ex, "RPC service handler answered with a status of its own.", ex.StatusCode);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "RPC service handler failed.");

            throw new RpcException(new Status(StatusCode.Internal, ex.Message, ex));
        }
    }
}
