using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Per-directory, account-agnostic sync backoff. A directory is held back because the
/// server refused it — a rate-limit response now, the in-memory
/// foreign-magnet hold until it is replaced with
/// durable cache hints — and the shared enumeration decision gate must not
/// spend probes on it inside the hold's lifetime.
///
/// A 4xx on a probe is not a server refusal: it signals the foreign
/// magnet's thin slice and must never hold a directory back. A content
/// fetch's 4xx is different — the directory materially failed while we
/// observe it, and the hold expires shortly, so it is recorded at the
/// tree's short refusal window without the doubling ramp reserved for
/// 429 and 5xx feedback.
///
/// Being a fact about a server directory, the hold applies to every
/// account entry whose version points at it.
/// </summary>
public interface IDirectorySyncBackoff
{
    /// <summary>
    /// Whether the seed decision gate must stay closed for this path.
    /// </summary>
    bool IsHeldBack(DirectoryNode directory);

    /// <summary>
    /// Records an ordinary server refusal — the 429/5xx response —
    /// extending the wait.
    /// </summary>
    void HoldBack(DirectoryNode directory);

    /// <summary>
    /// Records a refusal at the short window with no ramp — the
    /// content-fetch case. Leaves a credit-derived hold
    /// in place; credit and its reset own that timer.
    /// </summary>
    void Refuse(DirectoryNode directory);

    /// <summary>
    /// Forgets the hold and its backoff state — a successful enumeration
    /// is proof the directory responds again.
    /// </summary>
    void Release(DirectoryNode directory);

    /// <summary>
    /// Holds the directory back for the push submission's observation span
    /// — called with the demand admitted, before the push's first command,
    /// indefinitely, covering the synchronous step lists and the write-busy
    /// backoffs with no estimate. Combines with a
    /// credit
    /// hold (the later phase) and with an observer-seed hold by stacking.
    /// </summary>
    void HoldBackForPush(DirectoryNode directory);

    /// <summary>
    /// Releases a pending push hold — the push leaves the queue.
    /// </summary>
    void ReleaseHeldForPush(DirectoryNode directory);
}
