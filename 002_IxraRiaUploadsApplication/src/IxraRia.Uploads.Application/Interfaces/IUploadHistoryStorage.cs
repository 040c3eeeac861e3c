using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Interfaces;

public interface IUploadHistoryStorage
{
    /// <summary>
    /// Sequence number that is known to be durably recorded for the persisted history.
    /// </summary>
    long LastRecordedSequence { get; }

    IReadOnlyList<UploadJob> Load();

    void RecordChange(IReadOnlyList<Guid> removedJobIds, IReadOnlyList<UploadJob> upsertedJobs);

    /// <summary>
    /// coveredSequence ties the snapshot to the change sequence that LastRecordedSequence reports
    /// once durable.
    /// </summary>
    void SaveNow(IReadOnlyList<UploadJob> snapshot, long coveredSequence);

    void SaveDeferred(IReadOnlyList<UploadJob> snapshot, long coveredSequence);

    Task WhenIdleAsync();
}
