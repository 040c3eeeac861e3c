/*
 * Reports fixed volume properties to Dokan: a constant label, the file system name NTFS, a maximum
 * component length of 1024, and feature flags that include case-preserved names, case-sensitive
 * search and remote storage. Nothing here reads the file tree.
 */
using DokanNet;

using IxraRia.Drive.Win.Application.FileSystem.Handlers.Base;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

public class HandlerVolumeInfo(IFileTree fileTree) : FileOperationHandlerBase(fileTree)
{
    private const string VolumeName = "LanneTec";
    private const string FileSystemName = "NTFS";
    private const uint MaxComponentLength = 1024;

    public virtual NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength)
    {
        volumeLabel = VolumeName;
        fileSystemName = FileSystemName;
        maximumComponentLength = MaxComponentLength;
        features = FileSystemFeatures.CasePreservedNames |
                         FileSystemFeatures.CaseSensitiveSearch |
                         FileSystemFeatures.PersistentAcls |
                         FileSystemFeatures.SupportsRemoteStorage |
                         FileSystemFeatures.UnicodeOnDisk |
                         FileSystemFeatures.SupportsReparsePoints |
                         FileSystemFeatures.SupportsObjectIDs;

        return DokanResult.Success;
    }

    public virtual NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes)
    {
        // All three values are one constant, 1024 to the fourth power, which is 1,099,511,627,776
        // bytes or 1 TiB. The volume therefore always shows that much space, all of it free,
        // whatever is stored.
        totalNumberOfBytes = totalNumberOfFreeBytes = freeBytesAvailable = 1024L * 1024L * 1024L * 1024L;
        Logger.Trace("Disk space information retrieved", freeBytesAvailable, totalNumberOfBytes, totalNumberOfFreeBytes);
        return DokanResult.Success;
    }
}
