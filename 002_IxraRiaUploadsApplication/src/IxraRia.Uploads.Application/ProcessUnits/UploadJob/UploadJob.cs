/*
 * Holds the state of one upload: its target account, directory and path ids, its source, status,
 * progress and outcome. Newtonsoft persists it through the JsonProperty-marked members. A job
 * starts as New. Start and ResetStatus clear progress, error and completion time, while
 * CompleteWithSuccess and CompleteWithError set the outcome and CompletedAt. A finished state can
 * be captured in memory and restored later, and a finished state can also be rebuilt from a
 * document still held by an unfinished job. Only UpdateProgress raises ProgressChanged.
 */
using Newtonsoft.Json;
using IxraRia.Core.Domain.Entities;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadSource;

namespace IxraRia.Uploads.Application.ProcessUnits.UploadJob;

public class UploadJob : IUploadJob
{
    private const int CompletedProgress = 100;

    [JsonProperty("directory")]
    public Directory Directory { get; private set; }

    [JsonProperty("finalName")]
    public string FinalName { get; set; } = string.Empty;

    [JsonProperty("accountName")]
    public string AccountName { get; private set; } = string.Empty;

    public List<long> PathIds { get; private set; } = [];

    /// <summary>
    /// Set only by the public constructors; the JSON constructor leaves it unset, so UploadJobArgs
    /// is null on a deserialized job.
    /// </summary>
    private readonly UploadJobArgs _uploadJobArgs;

    public event Action<IUploadJob>? ProgressChanged;

    /// <summary>
    /// A private field without JsonProperty, so it lives only in memory. CaptureFinishedSnapshot
    /// fills it, and TryRevertToPreviousFinished uses it once and clears it.
    /// </summary>
    private FinishedSnapshot? _previousFinishedState;

    /// <summary>
    /// A new job gets a fresh Guid and the current UTC time as its creation time.
    /// </summary>
    public UploadJob(UploadJobArgs uploadJobArgs) : this(Guid.NewGuid(), DateTimeOffset.UtcNow, uploadJobArgs)
    {
    }

    public UploadJob(Guid jobId, DateTimeOffset createdAt, UploadJobArgs uploadJobArgs)
    {
        Id = jobId;
        CreatedAt = createdAt;
        _uploadJobArgs = uploadJobArgs;

        AccountId = uploadJobArgs.AccountId;
        AccountName = uploadJobArgs.AccountName;
        Directory = uploadJobArgs.Directory;
        FinalName = uploadJobArgs.FinalName;
        Description = uploadJobArgs.Description;
        Status = UploadJobStatus.New;
        PathIds = uploadJobArgs.PathIds;
        Source = uploadJobArgs.Source;
        ChangeId = uploadJobArgs.ChangeId;
    }

    /// <summary>
    /// Newtonsoft uses this to rebuild a job, and it fills properties through their attributed
    /// private setters.
    /// </summary>
    [JsonConstructor]
    private UploadJob()
    {
    }

    [JsonProperty("id")]
    public Guid Id { get; private set; }

    [JsonProperty("createdAt")]
    public DateTimeOffset CreatedAt { get; private set; }

    [JsonProperty("completedAt")]
    public DateTimeOffset? CompletedAt { get; private set; }

    [JsonProperty("accountId")]
    public long AccountId { get; private set; }

    [JsonProperty("source")]
    [JsonConverter(typeof(UploadSourceConverter))]
    public IUploadSource Source { get; private set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("blobId")]
    public string? BlobId { get; private set; }

    [JsonProperty("status")]
    public UploadJobStatus Status { get; private set; }

    [JsonProperty("progress")]
    public int Progress { get; private set; }

    [JsonProperty("errorInfo")]
    public string? ErrorInfo { get; private set; }

    [JsonProperty("isValidationError")]
    public bool IsValidationError { get; private set; }

    /// <summary>
    /// Uploaded document, which LanneTec API returned after the upload
    /// </summary>
    [JsonProperty("document")]
    public Document? UploadedDocument { get; private set; }

    [JsonProperty("changeId")]
    public Guid? ChangeId { get; private set; }

    public UploadJobArgs UploadJobArgs => _uploadJobArgs;

    /// <summary>
    /// True until one of the Complete methods sets CompletedAt, and true again after Start or
    /// ResetStatus clear it.
    /// </summary>
    public bool IsIncomplete => !CompletedAt.HasValue;

    public void SetStatus(UploadJobStatus status) => Status = status;

    public void SetBlobId(string blobId) => BlobId = blobId;

    public void UpdateProgress(int progress)
    {
        Progress = progress;

        OnProgressChanged();
    }

    /// <summary>
    /// The final name is replaced by the name of the document that was returned.
    /// </summary>
    public void CompleteWithSuccess(Document document)
    {
        UploadedDocument = document;
        FinalName = document.Name;

        Status = UploadJobStatus.Finished;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    public void CompleteWithError(string errorInfo, bool isValidationError = false)
    {
        Status = UploadJobStatus.Unsuccessful;
        ErrorInfo = errorInfo;
        IsValidationError = isValidationError;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    public void ResetStatus() => InternalReset(UploadJobStatus.New);

    /// <summary>
    /// On a job that is not Finished the call does nothing, so any earlier snapshot is kept.
    /// </summary>
    public void CaptureFinishedSnapshot()
    {
        if (Status != UploadJobStatus.Finished)
        {
            return;
        }

        _previousFinishedState = new FinishedSnapshot(ChangeId, CompletedAt, UploadedDocument, FinalName, Progress);
    }

    /// <summary>
    /// Example: with a snapshot, the job restores its ChangeId, CompletedAt, document, name and
    /// progress, and the snapshot is dropped. With no snapshot, an Unsuccessful job that still has
    /// an UploadedDocument takes that document's name, uses CreatedAt as its CompletedAt and gets
    /// progress 100. In any other case it returns false and nothing changes. Both restoring paths
    /// end as Finished with the error cleared.
    /// </summary>
    public bool TryRevertToPreviousFinished()
    {
        if (_previousFinishedState is { } previousFinishedState)
        {
            _previousFinishedState = null;
            ChangeId = previousFinishedState.ChangeId;
            CompletedAt = previousFinishedState.CompletedAt;
            UploadedDocument = previousFinishedState.UploadedDocument;
            FinalName = previousFinishedState.FinalName;
            Progress = previousFinishedState.Progress;
        }
        else if (Status != UploadJobStatus.Finished && UploadedDocument is { } document)
        {
            FinalName = document.Name;
            CompletedAt = CreatedAt;
            Progress = CompletedProgress;
        }
        else
        {
            return false;
        }

        Status = UploadJobStatus.Finished;
        ErrorInfo = null;
        IsValidationError = false;

        return true;
    }

    /// <summary>
    /// Starting uses the same reset as ResetStatus, but it moves the job to UploadingBlob instead
    /// of New.
    /// </summary>
    public void Start() => InternalReset(UploadJobStatus.UploadingBlob);

    public void UpdateSource(IUploadSource source)
    {
        Source = source;
    }

    /// <summary>
    /// Any document that was already uploaded is updated too, so its AccountId matches the job's
    /// account.
    /// </summary>
    public void UpdateAccountInfo(long accountId, string accountName)
    {
        AccountId = accountId;
        AccountName = accountName;

        if (UploadedDocument is not null)
        {
            UploadedDocument.AccountId = accountId;
        }
    }

    /// <summary>
    /// The parent of an uploaded document is moved to the new directory's Id, which keeps it
    /// consistent with the job.
    /// </summary>
    public void UpdateDirectory(Directory directory)
    {
        Directory = directory;

        if (UploadedDocument is not null)
        {
            UploadedDocument.ParentId = directory.Id;
        }
    }

    public void UpdateChangeId(Guid changeId)
    {
        ChangeId = changeId;
    }

    public void UpdateFinalName(string name)
    {
        FinalName = name;
    }

    private void OnProgressChanged() => ProgressChanged?.Invoke(this);

    /// <summary>
    /// This leaves BlobId, UploadedDocument and the finished snapshot untouched, so a reverted job
    /// can still use them.
    /// </summary>
    private void InternalReset(UploadJobStatus newStatus)
    {
        Status = newStatus;
        Progress = 0;

        ErrorInfo = null;
        IsValidationError = false;
        CompletedAt = null;
    }

    private sealed record FinishedSnapshot(
        Guid? ChangeId,
        DateTimeOffset? CompletedAt,
        Document? UploadedDocument,
        string FinalName,
        int Progress);
}
