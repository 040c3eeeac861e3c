using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Runs one client upload in the main process.
/// </summary>
public interface IUploadJobRunner
{
    /// <summary>
    /// Uploads the blob and creates the document for the service the job target points at.
    /// </summary>
    Task Run(UploadJob job, CancellationToken cancellationToken = default);
}
