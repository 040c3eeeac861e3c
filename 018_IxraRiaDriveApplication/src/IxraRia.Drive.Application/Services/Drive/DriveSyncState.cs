/*
 * Overall drive sync state: syncing, fully synced, or has sync issues.
 */
namespace IxraRia.Drive.Application.Services.Drive;

public enum DriveSyncState
{
    SyncInProgress,
    Synced,
    SyncIssues
}
