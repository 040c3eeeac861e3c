/*
 * Contract for starting an upload job, cancelling, and disposal.
 */
namespace IxraRia.Uploads.Application.Interfaces;

public interface IUploadService : IDisposable
{
    void StartUpload(ProcessUnits.UploadJob.UploadJob uploadJob);
    void Cancel();
}
