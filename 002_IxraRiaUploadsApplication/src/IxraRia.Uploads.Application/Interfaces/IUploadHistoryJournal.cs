using IxraRia.Common.Journaling;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Interfaces;

/// <summary>
/// Append-only log of upload job upserts and removals.
/// Snapshot/load/save lifecycle belongs to UploadHistory; this interface is
/// only the journal part that records changes between snapshots.
/// </summary>
public interface IUploadHistoryJournal
{
    /// <summary>Sequence covered by the latest snapshot; pending replay starts after it.</summary>
    long SnapshotSequence { get; }

    long LastAppendedSequence { get; }

    /// <summary>
    /// Returns the sequence assigned to this call, which records removals and upserts together.
    /// </summary>
    long Append(IReadOnlyList<Guid> removedJobIds, IReadOnlyList<UploadJob> upsertedJobs);

    IReadOnlyList<JournaledChange<Guid, UploadJob>> ReadPending();

    /// <summary>
    /// Reads valid pending entries for the rotated journal left by an interrupted previous write.
    /// </summary>
    IReadOnlyList<JournaledChange<Guid, UploadJob>> ReadPendingForPreviousGeneration();

    /// <summary>
    /// Call once a snapshot up to sequence is written, so pending replay starts after it.
    /// </summary>
    void OnSnapshotSaved(long sequence);
}
