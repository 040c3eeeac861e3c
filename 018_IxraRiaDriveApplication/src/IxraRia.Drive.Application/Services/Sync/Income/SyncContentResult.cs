namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// IIncomeSyncService.SyncContent outcome — the callers' contract
/// ("caller surfaces the problem" under that timeout) needs SUCCESS
/// distinguished from FAILURE at this boundary: a copy that silently
/// did nothing must never look like one that works.
/// </summary>
public enum SyncContentResult
{
    /// <summary>Content present locally — fresh, or served stale after
    /// a network failure (the cache offline read).</summary>
    Success,

    /// <summary>Transient failure; retried by the immediate caller.</summary>
    Error,

    /// <summary>Connectivity failure with no cached copy at all.</summary>
    Offline,

    /// <summary>
    /// Distinct from Success, so a caller that checks only for Success treats a skip as not done.
    /// Values are implicit, so inserting a member above this one shifts every later number.
    /// </summary>
    Skipped,

    /// <summary>Sync is intentionally paused; the task stopped before
    /// remote work. Content may be absent while paused, so callers must
    /// not treat this persistent state as a success or jump the worklist.
    /// </summary>
    Suspended,

    /// <summary>No recorded remote server id and none resolvable by
    /// cloud id plus this parent. A document without
    /// a canonical absent request is not an attested witness of remote
    /// absence and does not get substituted names.</summary>
    NotFound,
}
