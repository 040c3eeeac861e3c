using IxraRia.Common.Extensions;

namespace IxraRia.Drive.Win.Application.FileSystem;

/// <summary>
/// Applies the Dokan process-call budget to blocking entry points.
///
/// Explorer reaches Dokan callbacks on its own COM thread. Providing the configured
/// time-out makes an unavailable service or disk throw a retryable IO exception before
/// Dokan reaches its global callback time-out, which terminates the process.
/// </summary>
internal static class DokanCallbackBudget
{
    /// <summary>
    /// WaitAsync only stops the wait and throws TimeoutException. The task itself keeps running
    /// after the time-out.
    /// </summary>
    public static T RunSyncWithinDokanTimeout<T>(this Task<T> task)
        => task.WaitAsync(WinDriveConfig.OperationTimeout).RunSync();

    public static void RunSyncWithinDokanTimeout(this Task task)
        => task.WaitAsync(WinDriveConfig.OperationTimeout).RunSync();
}
