using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.UseCases;

/// <summary>
/// Puts the uploads the last session left unfinished back in the queue. The Drive's uploads are left to the
/// Drive, which replays its own.
/// </summary>
public sealed class RestartUnfinishedUploadsUseCase
{
    private readonly IUploadService _uploadService;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly ILogger _logger = LogManager.GetLogger();

    public RestartUnfinishedUploadsUseCase(IUploadService uploadService, IUploadHistoryService uploadHistoryService)
    {
        _uploadService = uploadService;
        _uploadHistoryService = uploadHistoryService;
    }

    public void Run()
    {
        var unfinished = _uploadHistoryService
            .GetUploadHistory(job => job.IsIncomplete && job.Source?.Type != UploadSourceType.Drive)
            .OrderBy(job => job.CreatedAt)
            .ToList();

        if (unfinished.Count == 0)
            return;

        _logger.Info("Restarting the unfinished uploads", unfinished.Count);
        foreach (var job in unfinished)
        {
            job.ResetStatus();
            _uploadHistoryService.UpdateJob(job);
            _uploadService.StartUpload(job);
        }
    }
}
