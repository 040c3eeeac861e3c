/*
 * Per-item sync status values. Unknown is the default zero value.
 */
namespace IxraRia.Drive.Application.Services.Sync;

public enum SyncStatus
{
    Unknown,
    Synced,
    NotSynced,
    Uploading,
    Error,
    Syncing
}
