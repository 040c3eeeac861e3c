/*
 * Declares a store of upload jobs. Callers register, fetch (by job ID or by upload source), update
 * and remove jobs, singly or in batches. Each kind of change has an event that listeners can
 * follow.
 */
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Interfaces;

public interface IUploadHistoryService
{
    // Raised only when job with target ID is new, not when job status updated.
    event EventHandler<UploadJobEventArgs> NewJobRegistered;

    event EventHandler<UploadJobEventArgs> JobUpdated;
    /// <summary>
    /// Batch form of JobUpdated, carrying several jobs in one UploadJobsEventArgs.
    /// </summary>
    event EventHandler<UploadJobsEventArgs> JobsUpdated;

    event EventHandler<UploadJobsEventArgs> JobsRemoved;
    void RegisterUpload(ProcessUnits.UploadJob.UploadJob job);
    ProcessUnits.UploadJob.UploadJob GetJob(Guid jobId);
    ProcessUnits.UploadJob.UploadJob GetJob(IUploadSource uploadSource);
    bool RemoveJob(Guid jobId);
    void UpdateJob(ProcessUnits.UploadJob.UploadJob job);
    void UpdateJobs(IReadOnlyCollection<ProcessUnits.UploadJob.UploadJob> jobs);
    void RemoveJobs(IReadOnlyCollection<Guid> jobIds);
    /// <summary>
    /// This predicate overload returns IEnumerable; the parameterless overload and GetAllJobs
    /// return IReadOnlyList.
    /// </summary>
    IEnumerable<ProcessUnits.UploadJob.UploadJob> GetUploadHistory(Func<ProcessUnits.UploadJob.UploadJob, bool> predicate);
    IReadOnlyList<ProcessUnits.UploadJob.UploadJob> GetUploadHistory();
    IReadOnlyList<ProcessUnits.UploadJob.UploadJob> GetAllJobs();

    Task<bool> UpdateHistoryAsync();
    Task<bool> UpdateDocumentsAsync(IReadOnlyCollection<long> documentIds);

    Task WhenIdleAsync();
}
