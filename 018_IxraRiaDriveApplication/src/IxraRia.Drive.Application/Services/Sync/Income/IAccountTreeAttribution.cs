namespace IxraRia.Drive.Application.Services.Sync.Income;

/// <summary>
/// Provenance bookkeeping that answers one question: since a directory was last
/// enumerated, could any change have arrived that does not originate with its
/// own account's tree?
///
/// Dropbox settles this with a cursor-changed check on the decoupled watchdog
/// after survey registration everywhere, which closes only its
/// batch-of-one window. Here a change reaches two trees: a
/// mutation may name directories in trees other than its own account's, and
/// its result returns to the mutating account alone. A device that mutates
/// but never polls therefore stays blind to changes beneath it that other
/// accounts introduce until an ancestor magnet extends.
///
/// The sets carry two provenance facts from two observation sites. Own-account
/// applied changes are the ground truth per account (plus writes that happen
/// outside the delta path), and a ratchet class classifies the cursor's advance
/// across calls by whether any foreign tree change was observed — independent of
/// whether any directory registered, reaching the empty-delta advances that
/// dominate steady polling. A directory is explained when the watermark moved
/// with no foreign bit in any overlap and this device also changed it.
/// </summary>
public interface IAccountTreeAttribution
{
    /// <summary>
    /// Records that a directory of the account was changed by us and already
    /// shows the result: this device's own writes, and changes applied from
    /// this account's delta. Resolution is directory-id granular.
    /// </summary>
    void RecordOwnChange(long accountId, long directoryCloudId);

    /// <summary>
    /// Records that a change arrived that this account cannot have produced —
    /// its delta named directories in trees other than its own, which only a
    /// mutation elsewhere can cause.
    /// </summary>
    void RecordForeignChange(long accountId);

    /// <summary>
    /// Folds the account's global watermark (its account-updated timestamp)
    /// into the provenance state, before any decision is taken about it.
    /// </summary>
    void ObserveWatermark(long accountId, DateTime watermark);

    /// <summary>
    /// Whether the recorded changes explain a watermark movement from
    /// <paramref name="knownWatermark"/> to <paramref name="currentWatermark"/>
    /// without naming <paramref name="directoryCloudId"/>.
    /// </summary>
    bool IsExplainedWithout(long accountId, long directoryCloudId, DateTime knownWatermark, DateTime currentWatermark);
}
