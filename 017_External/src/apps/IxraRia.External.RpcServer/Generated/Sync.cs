/*
 * Defines the protobuf enums for drive sync state: the sync status of a node and the status of the
 * sync worker. Each OriginalName attribute keeps the name from the proto schema. Zero is Unknown,
 * which is the value an unset field reads as.
 */
using global::Google.Protobuf;
using global::Google.Protobuf.Collections;
using global::Google.Protobuf.Reflection;
using global::Grpc.Core;
using grpc = global::Grpc.Core;
using pbr = global::Google.Protobuf.Reflection;

namespace IxraRia.External.RpcServer.Generated {
  /// <summary>
  /// Drive sync
  /// </summary>
  internal enum NodeSyncStatus {
    [pbr::OriginalName("Unknown")] Unknown = 0,
    [pbr::OriginalName("Synced")] Synced = 1,
    [pbr::OriginalName("NotSynced")] NotSynced = 2,
    [pbr::OriginalName("Uploading")] Uploading = 3,
  }

  internal enum DriveSyncWorkerStatus {
    /// <summary>
    /// The C# names drop the DriveSyncWorkerStatus prefix that the schema names carry.
    /// </summary>
    [pbr::OriginalName("DriveSyncWorkerStatusUnknown")] Unknown = 0,
    [pbr::OriginalName("DriveSyncWorkerStatusIdle")] Idle = 1,
    [pbr::OriginalName("DriveSyncWorkerStatusInProgress")] InProgress = 2,
    [pbr::OriginalName("DriveSyncWorkerStatusPaused")] Paused = 3,
  }
}
