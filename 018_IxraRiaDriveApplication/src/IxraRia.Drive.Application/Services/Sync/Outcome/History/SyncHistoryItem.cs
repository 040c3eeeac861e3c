/*
 * Value record of one change kind on one cloud node, with its commit time and optional sync time.
 */
namespace IxraRia.Drive.Application.Services.Sync.Outcome.History;

public struct SyncHistoryItem
{
    public long CloudId { get; set; }

    public ChangeTypes Type { get; set; }

    public DateTime CommittedAt { get; set; }

    public DateTime? SyncedAt { get; set; }
}
