/*
 * Upload history sync status: idle, in progress, or failed.
 */
namespace IxraRia.Presentation.ViewModels.UploadsHistory;

public enum SyncUploadHistoryState
{
    Idle,
    InProgress,
    Failed
}
