/*
 * Finds which recorded upload job a Drive upload event refers to, from a job list the caller
 * supplies. Commit and validation-failure events match on parent directory id plus document name,
 * while started, progress, failure and completion events match on change id. Both lookups sort by
 * CreatedAt newest first, so when several jobs match the most recently created wins. Null means no
 * job matched.
 */
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;
using IxraRia.Core.Domain.Events.Drive;

namespace IxraRia.Uploads.Application.Services.Drive;

public class DriveUploadJobMatcher
{
    public virtual UploadJob? FindMatchForCommit(DriveUploadCommitted uploadEvent, IReadOnlyList<UploadJob> existingJobs) =>
        FindByParentAndName(uploadEvent.ParentId, uploadEvent.DocumentName, existingJobs);

    public virtual UploadJob? FindMatchForStarted(DriveUploadStarted startedEvent, IReadOnlyList<UploadJob> jobs) =>
        FindByChangeId(startedEvent.ChangeId, jobs);

    public virtual UploadJob? FindMatchForProgress(DriveUploadProgress progressEvent, IReadOnlyList<UploadJob> jobs) =>
        FindByChangeId(progressEvent.ChangeId, jobs);

    public virtual UploadJob? FindMatchForFailure(DriveUploadFailed failedEvent, IReadOnlyList<UploadJob> jobs) =>
        FindByChangeId(failedEvent.ChangeId, jobs);

    public virtual UploadJob? FindMatchForCompletion(DriveUploadCompleted completedEvent, IReadOnlyList<UploadJob> jobs) =>
        FindByChangeId(completedEvent.ChangeId, jobs);

    public virtual UploadJob? FindMatchForValidationFailure(DriveUploadValidationFailed validationFailedEvent, IReadOnlyList<UploadJob> jobs) =>
        FindByParentAndName(validationFailedEvent.ParentId, validationFailedEvent.DocumentName, jobs);

    /// <summary>
    /// Compares Directory.Id with the event's ParentId, and FinalName with ordinal, case-sensitive
    /// string equality. Example: two jobs in parent 5 named "a.pdf", created at T1 &lt; T2, return
    /// the T2 job, while "A.pdf" matches neither.
    /// </summary>
    private UploadJob? FindByParentAndName(long parentId, string documentName, IReadOnlyList<UploadJob> jobs) =>
        jobs.OrderByDescending(x => x.CreatedAt)
            .FirstOrDefault(x => x.Directory.Id == parentId && x.FinalName == documentName);

    private UploadJob? FindByChangeId(Guid changeId, IReadOnlyList<UploadJob> jobs) =>
        jobs.OrderByDescending(x => x.CreatedAt)
            .FirstOrDefault(x => x.ChangeId == changeId);
}
