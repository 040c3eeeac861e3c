/*
 * Exposes Dokan's access-denied status under one shared name.
 */
using DokanNet;
using IxraRia.Drive.Application.FileSystem;

namespace IxraRia.Drive.Win.Application.FileSystem;

internal static class OperationStatuses
{
    public static NtStatus AccessDenied => NtStatus.AccessDenied;
}
