using IxraRia.Common.Journaling;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// The upload history's change journal, beside its data file: <c>&lt;data file&gt;.journal</c> and its watermark.
/// </summary>
public sealed class UploadHistoryJournal : ChangeJournal<Guid, UploadJob>, IUploadHistoryJournal
{
    /// <summary>The suffix of the journal file, after the history's data file name.</summary>
    public const string JournalFileSuffix = ".journal";

    internal const string Password = "UploadHistory";

    /// <summary>The scheme of the history's records, in its data file and in the journal alike.</summary>
    internal const int SchemeVersion = 1;

    public UploadHistoryJournal(string dataFilePath)
        : base(dataFilePath + JournalFileSuffix, Password, SchemeVersion)
    {
    }

    public long Append(IReadOnlyList<Guid> removedJobIds, IReadOnlyList<UploadJob> upsertedJobs) =>
        AppendChange(removedJobIds, upsertedJobs);

    public IReadOnlyList<JournaledChange<Guid, UploadJob>> ReadPending() => ReadPendingChanges();

    public IReadOnlyList<JournaledChange<Guid, UploadJob>> ReadPendingForPreviousGeneration() =>
        ReadPendingChangesForPreviousGeneration();

    protected override Guid GetIdentity(UploadJob item) => item.Id;
}
