/*
 * Event argument types that carry either a single upload job or a read-only collection of jobs to
 * subscribers.
 */
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Interfaces;

public class UploadJobEventArgs(UploadJob uploadJob) : EventArgs
{
    public UploadJob UploadJob { get; } = uploadJob;
}

public class UploadJobsEventArgs(IReadOnlyCollection<UploadJob> uploadJobs) : EventArgs
{
    public IReadOnlyCollection<UploadJob> UploadJobs { get; } = uploadJobs;
}
