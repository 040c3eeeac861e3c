using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.UseCases;

/// <summary>
/// Runs a failed upload again, as the same job: it is back in the history as a new upload and in the queue.
/// </summary>
public sealed class RetryUploadUseCase
{
    private readonly IUploadService _uploadService;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly ILogger _logger = LogManager.GetLogger();

    public RetryUploadUseCase(IUploadService uploadService, IUploadHistoryService uploadHistoryService)
    {
        _uploadService = uploadService;
        _uploadHistoryService = uploadHistoryService;
    }

    public void Run(IUploadJob uploadJob)
    {
        var job = (UploadJob)uploadJob;
        _logger.Info("Upload retried", job.Id, job.ErrorInfo);

        job.ResetStatus();
        if (_uploadHistoryService.GetJob(job.Id) is null)
            _uploadHistoryService.RegisterUpload(job);
        else
            _uploadHistoryService.UpdateJob(job);

        _uploadService.StartUpload(job);
    }
}
