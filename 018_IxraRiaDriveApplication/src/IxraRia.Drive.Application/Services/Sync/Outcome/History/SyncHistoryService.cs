/*
 * Keeps an in-memory history of changes per cloud node id and change type, so each node holds at
 * most one item per type and a later AddRecord replaces it. All public methods share one lock;
 * MarkSynced and RemoveRecord do nothing when no record matches.
 */
using System.Collections.Concurrent;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.History;

public class SyncHistoryService
{
    private readonly Dictionary<long, Dictionary<ChangeTypes, SyncHistoryItem>> _historyItems = [];
    private readonly object _lock = new();

    public void AddRecord(SyncHistoryItem item)
    {
        lock (_lock)
        {
            GetOrAddRecords(item.CloudId)[item.Type] = item;
        }
    }

    public void AddRecord(IFileNode node, LocalChange change, DateTime? syncTime = null)
    {
        // The node must already have a cloud id; otherwise the throw happens before any lock is
        // taken or anything is written.
        ArgumentNullException.ThrowIfNull(node.CloudId);

        lock (_lock)
        {
            GetOrAddRecords(node.CloudId.Value)[change.Type] = ToHistoryItem(node, change, syncTime);
        }
    }

    public IReadOnlyDictionary<ChangeTypes, SyncHistoryItem> GetRecords(long cloudId)
    {
        lock (_lock)
        {
            // Returns a copy, so callers can read it after the lock is released while other
            // threads keep editing the inner dictionary.
            return GetRecordsInternal(cloudId).ToDictionary();
        }
    }

    public void RemoveRecord(long cloudId, ChangeTypes type, DateTime committedAtOrBefore)
    {
        lock (_lock)
        {
            if (!_historyItems.TryGetValue(cloudId, out var records))
                return;

            // Keeps items committed after the cutoff: an item committed at 10:05 with a cutoff of
            // 10:00 stays.
            if (!records.TryGetValue(type, out var item) || item.CommittedAt > committedAtOrBefore)
                return;

            records.Remove(type);
        }
    }

    public void MarkSynced(long cloudId, ChangeTypes change, DateTime syncTime)
    {
        lock (_lock)
        {
            if (!_historyItems.TryGetValue(cloudId, out var records))
                return;

            if (!records.TryGetValue(change, out var item))
                return;

            // SyncHistoryItem is a struct, so item is a copy; writing it back on the next line is
            // what stores the new time.
            item.SyncedAt = syncTime;
            records[change] = item;
        }
    }

    private static SyncHistoryItem ToHistoryItem(IFileNode node, LocalChange change, DateTime? syncTime)
    {
        ArgumentNullException.ThrowIfNull(node.CloudId);

        var item = new SyncHistoryItem
        {
            CloudId = node.CloudId.Value,
            Type = change.Type,
            CommittedAt = change.CommittedAt,
            SyncedAt = syncTime,
        };

        return item;
    }

    private Dictionary<ChangeTypes, SyncHistoryItem> GetOrAddRecords(long cloudId)
    {
        lock (_lock)
        {
            if (!_historyItems.TryGetValue(cloudId, out var result))
            {
                result = [];
                _historyItems[cloudId] = result;
            }

            return result;
        }
    }

    private Dictionary<ChangeTypes, SyncHistoryItem> GetRecordsInternal(long cloudId)
    {
        lock (_lock)
        {
            return _historyItems.GetValueOrDefault(cloudId, []);
        }
    }
}
