using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.UseCases;

/// <summary>
/// Starts the upload of one file to an account folder: the job joins the history and the upload queue.
/// </summary>
public sealed class StartUploadUseCase
{
    private readonly IUploadService _uploadService;
    private readonly IUploadHistoryService _uploadHistoryService;
    private readonly ILogger _logger = LogManager.GetLogger();

    public StartUploadUseCase(IUploadService uploadService, IUploadHistoryService uploadHistoryService)
    {
        _uploadService = uploadService;
        _uploadHistoryService = uploadHistoryService;
    }

    public Task<UploadJob> Run(UploadJobArgs args)
    {
        var job = new UploadJob(args);
        _logger.Info("Upload started", job.Id, args.AccountId, args.Directory.Id, args.Source.Type);

        _uploadHistoryService.RegisterUpload(job);
        _uploadService.StartUpload(job);

        return Task.FromResult(job);
    }
}
