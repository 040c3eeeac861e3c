using IxraRia.Core.Domain.Events.Drive;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadSource;

/// <summary>
/// Builds the history's upload jobs for uploads that other parts run.
/// </summary>
public static class UploadJobFactory
{
    /// <summary>The history job of a Drive upload the Drive has just committed.</summary>
    public static UploadJob.UploadJob FromDriveUpload(DriveUploadCommitted uploadEvent)
    {
        var args = new UploadJobArgs
        {
            AccountId = uploadEvent.AccountId,
            AccountName = uploadEvent.AccountName,
            Directory = new Directory
            {
                Id = uploadEvent.ParentId,
                AccountId = uploadEvent.AccountId,
                ParentId = uploadEvent.ParentId,
                Name = uploadEvent.DirectoryName,
                DirectoryClientAccess = uploadEvent.DirectoryAccess
            },
            Source = new DriveUpload(uploadEvent.NodePath, uploadEvent.BlobPath),
            FinalName = uploadEvent.DocumentName,
            PathIds = uploadEvent.PathIds,
            ChangeId = uploadEvent.ChangeId
        };

        return new UploadJob.UploadJob(Guid.NewGuid(), new DateTimeOffset(uploadEvent.CommittedAt), args);
    }
}
