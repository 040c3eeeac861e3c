using IxraRia.Core.Domain.Entities;
using IxraRia.Uploads.Application.Interfaces;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadJob;

public interface IUploadJob
{
    Guid Id { get; }
    DateTimeOffset CreatedAt { get; }
    DateTimeOffset? CompletedAt { get; }
    long AccountId { get; }
    Core.Domain.Entities.Directory Directory { get; }
    IUploadSource Source { get; }
    /// <summary>
    /// FinalName and Description are the only settable members, so they can be edited after the job
    /// exists.
    /// </summary>
    string FinalName { get; set; }
    string Description { get; set; }
    /// <summary>
    /// Nullable, as is UploadedDocument: the blob and the document come from later steps of
    /// UploadJobStatus.
    /// </summary>
    string? BlobId { get; }
    UploadJobStatus Status { get; }
    int Progress { get; }
    string ErrorInfo { get; }
    /// <summary>
    /// True when <see cref="ErrorInfo"/> carries a validation message that should be shown
    /// verbatim to the user (file too large, file type, missing printer). False when
    /// <see cref="ErrorInfo"/> is a generic system error that should be replaced with a
    /// localized fallback string.
    /// </summary>
    bool IsValidationError { get; }
    string AccountName { get; }
    Document? UploadedDocument { get; }
    List<long> PathIds { get; }

    /// <summary>
    /// Passes the job itself, so one handler can serve several jobs.
    /// </summary>
    event Action<IUploadJob> ProgressChanged;

    void ResetStatus();
    void Start();
}
