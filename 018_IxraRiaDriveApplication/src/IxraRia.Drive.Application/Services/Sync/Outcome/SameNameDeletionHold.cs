using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using IxraRia.Common.Logging;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;

namespace IxraRia.Drive.Application.Services.Sync.Outcome;

/// <summary>
/// Holds the upload of a document under a name a change waiting in the journal removes,
/// until that removal takes effect - so the removal cannot find the document's new home
/// already gone.
/// </summary>
/// <remarks>
/// Two changes about one document are ordered, each on its own thread: the server
/// processes the ones that wait in line for the same document one after another, so
/// sending the upload before the deletion has taken effect is sending the server a change
/// about a name that no longer exists.
///
/// Where an earlier process still holds the server's answer, the two are already ordered
/// there and nothing here gets involved.
///
/// Where the upload is the only place that knows about the document, the same ordering is
/// created here: the upload waits, the change removing the old document is sent and
/// confirmed first, and only then does the upload travel. The result is the same
/// identity and version number the documents merged into, the way every change of one
/// document to the server ends up.
/// </remarks>
internal sealed class SameNameDeletionHold(ILocalChangeRepository journal,
                                           IFileTree fileTree,
                                           IDocumentTrash documentTrash,
                                           FileLocker fileLocker,
                                           ChangeClaims changeClaims,
                                           TimeProvider timeProvider)
{
    /// <summary>
    /// Names match regardless of case wherever this comparer is used, including the PlaceKey
    /// lookups, so "3/A.txt" and "3/a.txt" are one place. Only IsSpelledAlike compares exactly.
    /// </summary>
    private static readonly StringComparer NameComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// How recently the document left the drive by the user's hand, for taking the
    /// namesake again to still pass for that one continuing.
    /// </summary>
    /// <remarks>
    /// A window by its nature wants calibrating, but a wide one mistakes a document
    /// someone re-created since for a save that failed - and then the change held for this
    /// one names the wrong document.
    /// </remarks>
    private static readonly TimeSpan TakeoverWindow = TimeSpan.FromMinutes(5);

    /// <summary>Why a document leaves the drive by the user's own hand.</summary>
    /// <remarks>
    /// The other reasons - moved on the server, got another version - are the sync's
    /// doing, and there is then no document of the user one to take back.
    /// </remarks>
    private static readonly TrashReason[] ByTheUsersHand =
        [TrashReason.DeletedLocally, TrashReason.OverwrittenLocally];

    /// <summary>
    /// What taking the namesake over passed from the document it is.
    /// </summary>
    /// <param name="CloudId">The namesake's identity.</param>
    /// <param name="BlobId">The namesake's blob, so a change on the way with the version the document is standing at reads as this one.</param>
    /// <param name="CloudUpdatedAt">The namesake's stamp the same way.</param>
    /// <param name="Withdrawn">The namesake's removals, carrying their work with them like the other parts of the merge.</param>
    public sealed record TakenOverIdentity(long CloudId,
                                           string BlobId,
                                           DateTime? CloudUpdatedAt,
                                           IReadOnlyList<LocalChange> Withdrawn);

    /// <summary>
    /// The holds a name's removal left behind, split by what to do with them.
    /// </summary>
    /// <param name="Released">
    /// Uploads whose deletion took effect, or that have nothing left to be behind: the
    /// removals are finished and gone, and the upload can travel.
    /// </param>
    /// <param name="Withdrawn">
    /// Uploads of a document the user has gone on to remove by their own hand: there is
    /// now one upload too many, and the whole merge is cancelled.
    /// </param>
    public sealed record SettledHolds(IReadOnlyList<LocalChange> Released,
                                      IReadOnlyList<LocalChange> Withdrawn)
    {
        /// <summary>What settling a name's holds left nothing behind.</summary>
        public static readonly SettledHolds None = new([], []);
    }

    /// <summary>
    /// What a replay of the journal found worth holding, for one pass of it.
    /// </summary>
    /// <remarks>
    /// A replay takes a look at every change in the journal, and so is by small measure the
    /// cost the hold is put on the upload of. This carries the one bit of that the hold
    /// asks of the replay asks over and over: whether the namesake of an upload is among
    /// the documents to delete. Without the carry every upload building into a replay would
    /// take the hold's lock for the purpose.
    /// </remarks>
    public sealed class Replay(SameNameDeletionHold hold, HashSet<string> namesBeingDeleted)
    {
        /// <summary>Puts the upload on the hold where it waits for its deletion, when the replay found what waits for one.</summary>
        /// <param name="upload">The upload looking at the namesake.</param>
        /// <returns>Whether the upload was put on the hold.</returns>
        public bool TryHold(LocalChange upload) =>
            namesBeingDeleted.Contains(PlaceKey(upload)) && hold.TryHold(upload);
    }

    private readonly ILocalChangeRepository _journal = journal;
    private readonly IFileTree _fileTree = fileTree;
    private readonly IDocumentTrash _documentTrash = documentTrash;
    private readonly FileLocker _fileLocker = fileLocker;
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>
    /// Both sets are read and changed only under _gate. The ConcurrentDictionary fields below are
    /// written without it, as in NoteHandedOver and NoteRefused.
    /// </summary>
    private readonly HashSet<Guid> _heldUploads = [];
    private readonly HashSet<Guid> _heldDeletions = [];

    /// <summary>
    /// Which held changes have been refused again since the last replay gave them a go.
    /// </summary>
    /// <remarks>
    /// A change refused since the last replay counts as given up on until the next replay
    /// clears the list.
    /// </remarks>
    private readonly ConcurrentDictionary<Guid, byte> _changesRefusedSinceReplay = new();

    /// <summary>
    /// The uploads of new documents the upload worker holds right now, that the user may
    /// still remove before the worker answers.
    /// </summary>
    /// <remarks>
    /// What is not in here is with the worker - on the server, or its answer being weighed
    /// - and what removing it on the drive would do there is down to what becomes of it.
    /// Of what is in here only what the hold has parked is knowable: a change handed over,
    /// that the hold has not yet seen, is already being sent.
    /// </remarks>
    private readonly ConcurrentDictionary<Guid, byte> _newDocumentUploadsWithTheWorker = new();

    /// <summary>
    /// The namesakes whose identity an upload has taken over.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _documentsTakenOver = new();

    // The hold's state is touched from the three loops that carry it, at different turns -
    // the replay with the pushes waiting in line, the held settling with the push that just
    // sent, the upload holding itself from the upload that came back.
    private readonly object _gate = new();

    /// <summary>
    /// Starts a replay of the journal, fresh as the one that finds the holds to check
    /// against - and what the replay found is taken from here, past any push still holding
    /// the answer it was looking at while it looked.
    /// </summary>
    /// <param name="journaled">
    /// What the journal holds right now, as the replay is about to look at.
    /// </param>
    /// <returns>What the replay found worth holding for it.</returns>
    public Replay BeginReplay(IReadOnlyCollection<LocalChange> journaled)
    {
        // Each replay rebuilds the holds from nothing. A change refused since the last replay gets
        // another go, and an upload or deletion stays held only if this replay holds it again.
        lock (_gate)
        {
            _heldUploads.Clear();
            _heldDeletions.Clear();
            _changesRefusedSinceReplay.Clear();
        }

        // Computed outside _gate from the caller's snapshot. It counts every document deletion,
        // given up on or not, so it can only include too much. Replay.TryHold still runs the full
        // TryHold check, and a place missing here means no hold in this replay.
        var namesBeingDeleted = journaled
            .Where(change => change is { IsDocument: true, Type: ChangeTypes.Deleted })
            .Select(PlaceKey)
            .ToHashSet(NameComparer);

        return new Replay(this, namesBeingDeleted);
    }

    /// <summary>Notes an upload of a new document going onto a push.</summary>
    /// <param name="change">The upload as the push took it for sending.</param>
    public void NoteHandedOver(LocalChange change)
    {
        // Only uploads of new documents are tracked. NoteAnswered removes by id with TryRemove,
        // which does nothing for an id that was never added.
        if (IsUploadOfNewDocument(change))
            _newDocumentUploadsWithTheWorker[change.ChangeId] = 0;
    }

    /// <summary>Notes an upload of a new document coming back answered.</summary>
    /// <param name="changeId">The upload as its answer takes it back off the push.</param>
    public void NoteAnswered(Guid changeId) =>
        _newDocumentUploadsWithTheWorker.TryRemove(changeId, out _);

    /// <summary>Notes a change coming back refused, for the replay's turn not to take it again.</summary>
    /// <param name="changeId">The change as its refusal takes it back off the push.</param>
    public void NoteRefused(Guid changeId) => _changesRefusedSinceReplay[changeId] = 0;

    /// <summary>Whether a namesake taken over by an upload still waits to hear from the server.</summary>
    public bool WasTakenOver(Guid localId) => _documentsTakenOver.ContainsKey(localId);

    /// <summary>
    /// Takes an upload of a new document for a save the user took a document off the
    /// drive for - a document dragged out of the folder by mistake, or deleted before its
    /// content had finished being sent - and came back, over the identity the document
    /// that left still has.
    /// </summary>
    /// <param name="upload">The upload of the change that brought the document back.</param>
    /// <param name="identity">The identity taken over, where the upload took one.</param>
    /// <returns>Returns true if the upload took over a just-left document's, false otherwise.</returns>
    /// <remarks>
    /// The server applies the changes it is sent one at a time, so keeping the removal
    /// ahead of the upload decides whether they land on one document or on two, and -
    /// while the trash is kept - which of a document's versions that document goes back
    /// to. Taking the standing document out from under itself loses nothing, because the
    /// user took it off the drive themselves: for them the document left where it left,
    /// and what puts it back is this self-contained save of it, not the reversing of the
    /// earlier removal.
    /// </remarks>
    public bool TryTakeOverIdentity(LocalChange upload, [NotNullWhen(true)] out TakenOverIdentity? identity)
    {
        // Every false return leaves identity null, as NotNullWhen(true) promises callers.
        identity = null;

        if (!IsUploadOfNewDocument(upload))
            return false;

        // Without any document recently taken off the drive by the user there is nothing to take over.
        if (!HasAnyDocumentJustLeftTheDriveByTheUsersHand())
            return false;

        // Off the namesake's own lock, so a read behind that holds it cannot run this
        // through the usual failure of holding it itself - and so the lock is held only
        // for the edits below, not while a moment passes between the first look and the
        // take.
        if (FindNamesake(_journal.GetAll(), upload) is not { } namesakeLocalId)
            return false;

        if (WhyNotJustLeftTheDriveByTheUsersHand(namesakeLocalId) is { } detectedAt)
        {
            LogTurnedAway(upload, namesakeLocalId, detectedAt);
            return false;
        }

        // The namesake's file lock is taken before _gate. A path that took _gate first and then
        // this lock could deadlock against this one. Both checks above ran without either lock, so
        // everything they found is read again below.
        using var _ = _fileLocker.WriteLock(namesakeLocalId);

        lock (_gate)
        {
            var changes = _journal.GetAll();

            // FindNamesake yields null when two different documents share the folder and name. So
            // a second namesake that appeared since the unlocked look also turns the upload away.
            if (FindNamesake(changes, upload) is not { } nowNamesake || nowNamesake != namesakeLocalId)
            {
                LogTurnedAway(upload, namesakeLocalId, "the journal of the name changed before the namesake's lock was taken");
                return false;
            }

            var namesakeChanges = changes.Where(c => c.LocalId == namesakeLocalId).ToList();

            if (FindIdentityToTakeBack(namesakeChanges) is not { } cloudId)
            {
                LogTurnedAway(upload, namesakeLocalId, "a change of the namesake is a rename or a move, is about another document, or has been refused");
                return false;
            }

            // A difference only in case passes FindNamesake, which ignores case, but is turned
            // away here, where the comparison is ordinal. "Report.docx" and "report.docx" share a
            // place but not a spelling.
            if (!IsSpelledAlike(namesakeChanges, upload))
            {
                LogTurnedAway(upload, namesakeLocalId, "the document was re-created in another spelling");
                return false;
            }

            // The file tree or the trash may have changed while the lock was awaited, so the check
            // made before taking it is repeated.
            if (WhyNotJustLeftTheDriveByTheUsersHand(namesakeLocalId) is { } settledMeanwhile)
            {
                LogTurnedAway(upload, namesakeLocalId, settledMeanwhile);
                return false;
            }

            // A deletion of the name not yet the namesake's one to give up would put a
            // lock on the identity with an approval on it for the document that is
            // going, which reads as the deletion having now had its go.
            if (HasPendingSameNameDeletion(changes, upload, apartFrom: namesakeLocalId))
            {
                LogTurnedAway(upload, namesakeLocalId, "a second document of the name is being deleted");
                return false;
            }

            // An upload of the name already held is going to put one change carrying
            // this identity on the line, and another would put a duplicate of it on the
            // line behind it.
            if (IsHoldingAnUploadNamedLike(changes, upload))
            {
                LogTurnedAway(upload, namesakeLocalId, "an upload of the name is already held");
                return false;
            }

            // The ids are taken once so the withdrawal, the recheck and any cancellation all name
            // the same set of changes.
            var namesakeChangeIds = namesakeChanges.Select(namesakeChange => namesakeChange.ChangeId).ToList();

            // The same lock a push reads the identity a change is about under, so
            // nothing already reading it carries work out under its name.
            if (!changeClaims.TryWithdraw(namesakeChangeIds))
            {
                LogTurnedAway(upload, namesakeLocalId, "a push consumer has claimed a change of the namesake");
                return false;
            }

            // A change may have been sent and settled between the journal read and the withdrawal.
            // If any is gone, the withdrawal is cancelled before turning away, so a failed
            // takeover leaves the claims as it found them.
            if (namesakeChangeIds.Any(changeId => !_journal.TryGetById(changeId, out var _)))
            {
                changeClaims.CancelWithdrawal(namesakeChangeIds);
                LogTurnedAway(upload, namesakeLocalId, "a change of the namesake settled while it was being withdrawn");
                return false;
            }

            // The namesake's changes come off the journal before the identity leaves, so
            // nothing walks past the namesake under the old one - the deletions last.
            foreach (var withdrawn in namesakeChanges.OrderBy(change => change.Type == ChangeTypes.Deleted))
                RemoveFromJournal(withdrawn.ChangeId);

            // Marks the namesake for WasTakenOver once its changes are off the journal.
            _documentsTakenOver[namesakeLocalId] = 0;

            // namesakeChanges is never empty here, because FindIdentityToTakeBack returns null for
            // an empty list, so Last() cannot throw. The blob and stamp come from the latest
            // change by Sequence, with CommittedAt breaking ties.
            var version = namesakeChanges
                .OrderBy(change => change.Sequence)
                .ThenBy(change => change.CommittedAt)
                .Last();

            identity = new TakenOverIdentity(cloudId, version.CloudBlobId, version.CloudUpdatedAt, namesakeChanges);

            return true;
        }
    }

    /// <summary>
    /// Puts an upload of a new document on hold while a deletion of a document under the
    /// same folder and name is still headed for the server.
    /// </summary>
    /// <param name="upload">The upload to hold.</param>
    /// <returns>Whether the upload was put on the hold.</returns>
    public bool TryHold(LocalChange upload)
    {
        // An upload the worker already has is on its way and is not parked here.
        if (_newDocumentUploadsWithTheWorker.ContainsKey(upload.ChangeId))
            return false;

        // This unlocked look is a cheap filter. Only an upload that passes it takes _gate and is
        // checked again, since the journal can change between the two.
        if (!IsAwaitingSameNameDeletion(upload))
            return false;

        lock (_gate)
        {
            // The same test again under _gate, so the add below rests on a journal read made
            // inside the lock.
            if (!IsAwaitingSameNameDeletion(upload))
                return false;

            _heldUploads.Add(upload.ChangeId);
            return true;
        }
    }

    /// <summary>
    /// Takes the held uploads of a document not yet on the server off the journal.
    /// </summary>
    /// <param name="node">The document whose held uploads are withdrawn.</param>
    /// <returns>The uploads taken off the journal.</returns>
    public IReadOnlyList<LocalChange> WithdrawHeldUploadsOf(IFileNode node)
    {
        // Folders and documents the server already has return nothing. Only held uploads of a
        // document without a CloudId are withdrawn.
        if (!node.IsDocument || node.CloudId is not null)
            return [];

        lock (_gate)
        {
            // Nothing is held, so the journal is not read.
            if (_heldUploads.Count == 0)
                return [];

            var withdrawn = _journal.GetAll()
                .Where(change => change.LocalId == node.LocalId && _heldUploads.Contains(change.ChangeId))
                .ToList();

            TakeOutOfTheJournal(withdrawn);

            return withdrawn;
        }
    }

    /// <summary>
    /// Takes the held uploads whose wait is over: those free to travel, and those of
    /// documents the user has since taken off the drive.
    /// </summary>
    /// <returns>What settled, split by what to do with it.</returns>
    public SettledHolds TakeSettled()
    {
        lock (_gate)
        {
            // Nothing is held, so the journal is not read and the shared empty result is returned.
            if (_heldUploads.Count == 0)
                return SettledHolds.None;

            var changes = _journal.GetAll();

            var held = changes.Where(change => _heldUploads.Contains(change.ChangeId)).ToList();

            // A held upload in neither list stays held. This happens when its document is off the
            // drive with no trash record, or left for a reason outside both checks.
            var withdrawn = held.Where(change => HasLeftTheDriveByTheUsersHand(change.LocalId)).ToList();

            // Indexing an ILookup with a key it lacks yields an empty sequence, so All is true and
            // an upload with no counted deletion of its place is released. For example, a held
            // upload at "7/a.txt" is released when the only deletion there is of its own document.
            // It stays held while another document's deletion there still counts.
            var beingDeleted = DocumentsBeingDeletedByName(changes);

            var released = held
                .Where(change => HasADocumentToUpload(change)
                                 && beingDeleted[PlaceKey(change)].All(localId => localId == change.LocalId))
                .OrderBy(change => change.Sequence)
                .ToList();

            // Withdrawn uploads leave both the journal and _heldUploads here, and their claims are
            // forgotten with them.
            TakeOutOfTheJournal(withdrawn);

            foreach (var releasedUpload in released)
                _heldUploads.Remove(releasedUpload.ChangeId);

            // Ids whose changes the journal no longer has are dropped, so the set keeps no id the
            // journal has lost.
            _heldUploads.RemoveWhere(heldId => !_journal.TryGetById(heldId, out _));

            return new SettledHolds(released, withdrawn);
        }
    }

    /// <summary>Puts an upload back on the hold, as long as the journal still has it.</summary>
    /// <param name="upload">The upload to hold again.</param>
    public void HoldAgain(LocalChange upload)
    {
        lock (_gate)
        {
            // A change that left the journal meanwhile is not held again, so _heldUploads gains no
            // id for a change that is gone.
            if (_journal.TryGetById(upload.ChangeId, out _))
                _heldUploads.Add(upload.ChangeId);
        }
    }

    /// <summary>
    /// Holds the deletion of a document on the server behind uploads of new documents
    /// under the same folder and name.
    /// </summary>
    /// <param name="deletion">The deletion to hold.</param>
    /// <returns>Whether the deletion was put on the hold.</returns>
    public bool TryHoldBehindUploadsOfItsName(LocalChange deletion)
    {
        // Only document deletions carrying a CloudId are considered. Folders, other change types
        // and deletions of documents the server never had are not held here.
        if (deletion is not { IsDocument: true, Type: ChangeTypes.Deleted, CloudId: not null })
            return false;

        lock (_gate)
        {
            // Held uploads are left out of the wait. A held upload is itself waiting for a
            // deletion of its name, so a deletion waiting on it would leave the two waiting on
            // each other.
            if (!HasAnUploadOfTheNameToWaitFor(_journal.GetAll(), deletion))
                return false;

            _heldDeletions.Add(deletion.ChangeId);
            return true;
        }
    }

    /// <summary>
    /// Takes the held deletions that no longer have an upload of their name to wait for.
    /// </summary>
    /// <returns>The deletions free to travel, in journal order.</returns>
    public IReadOnlyList<LocalChange> TakeDeletionsNoLongerBehindUploads()
    {
        lock (_gate)
        {
            // No deletion is held, so the journal is not read.
            if (_heldDeletions.Count == 0)
                return [];

            var changes = _journal.GetAll();

            // A held deletion is released once no unheld, not given-up upload of a new document
            // under its folder and name remains. Released deletions come out by Sequence, with
            // CommittedAt breaking ties.
            var released = changes
                .Where(change => _heldDeletions.Contains(change.ChangeId)
                                 && !HasAnUploadOfTheNameToWaitFor(changes, change))
                .OrderBy(change => change.Sequence)
                .ThenBy(change => change.CommittedAt)
                .ToList();

            foreach (var releasedDeletion in released)
                _heldDeletions.Remove(releasedDeletion.ChangeId);

            // The same pruning for held deletions whose changes have left the journal.
            _heldDeletions.RemoveWhere(heldId => !_journal.TryGetById(heldId, out _));

            return released;
        }
    }

    /// <summary>Whether a change uploads the content of a document the server does not have yet.</summary>
    private static bool IsUploadOfNewDocument(LocalChange change) =>
        change is { IsDocument: true, Type: ChangeTypes.Content, CloudId: null };

    /// <summary>The document found with the name in the spelling the upload passes under.</summary>
    private static Guid? FindNamesake(IReadOnlyList<LocalChange> changes, LocalChange upload)
    {
        Guid? namesakeLocalId = null;

        foreach (var change in changes)
        {
            // Only documents the server knows, other than the upload's own, in the same folder,
            // with the name matching regardless of case, can be the namesake.
            if (change is not { IsDocument: true, CloudId: not null }
                || change.LocalId == upload.LocalId
                || change.CloudParentId != upload.CloudParentId
                || !NameComparer.Equals(change.Name, upload.Name))
                continue;

            // Several changes of one document are expected. A second, distinct document under the
            // name makes the namesake ambiguous, and null turns the takeover away.
            if (namesakeLocalId is { } found && found != change.LocalId)
                return null;

            namesakeLocalId = change.LocalId;
        }

        return namesakeLocalId;
    }

    /// <summary>Whether every change of the namesake passes the document under the upload's own spelling.</summary>
    private static bool IsSpelledAlike(IReadOnlyList<LocalChange> namesakeChanges, LocalChange upload) =>
        namesakeChanges.All(change => string.Equals(change.Name, upload.Name, StringComparison.Ordinal));

    /// <summary>
    /// Whether the document left the drive recently enough to pass for the one coming back.
    /// </summary>
    private static bool IsWithinTakeoverWindow(TrashedDocument trashed, DateTimeOffset now) =>
        now - trashed.DeletedAt <= TakeoverWindow;

    /// <summary>
    /// Which identity of a document just left the drive a namesake folded into one has to
    /// give.
    /// </summary>
    /// <returns>
    /// The document's identity, where every change of the namesake is a save or a removal
    /// of that identity that has not been given up on; null otherwise.
    /// </returns>
    private long? FindIdentityToTakeBack(IReadOnlyList<LocalChange> namesakeChanges)
    {
        // The first change sets the identity every other change must carry. An empty list yields
        // null.
        if (namesakeChanges.Count == 0 || namesakeChanges[0].CloudId is not { } cloudId)
            return null;

        return namesakeChanges.All(change =>
                                       change.Type is ChangeTypes.Content or ChangeTypes.Deleted
                                       && change.CloudId == cloudId
                                       && !IsGivenUpOn(change))
            ? cloudId
            : null;
    }

    /// <summary>Whether the journal already holds an upload carrying the name the upload brings.</summary>
    private bool IsHoldingAnUploadNamedLike(IReadOnlyList<LocalChange> changes, LocalChange upload) =>
        changes.Any(change => _heldUploads.Contains(change.ChangeId)
                              && NameComparer.Equals(PlaceKey(change), PlaceKey(upload)));

    /// <summary>
    /// Whether an upload of a new document under the deletion's folder and name, not itself
    /// held, is still to be sent.
    /// </summary>
    private bool HasAnUploadOfTheNameToWaitFor(IReadOnlyList<LocalChange> changes, LocalChange deletion) =>
        changes.Any(change => IsUploadOfNewDocument(change)
                              && !IsGivenUpOn(change)
                              && change.LocalId != deletion.LocalId
                              && change.CloudParentId == deletion.CloudParentId
                              && NameComparer.Equals(change.Name, deletion.Name)
                              && !_heldUploads.Contains(change.ChangeId));

    /// <summary>Whether an upload of a new document waits for a deletion under its folder and name.</summary>
    private bool IsAwaitingSameNameDeletion(LocalChange change) =>
        IsUploadOfNewDocument(change)
        && _journal.HasAnyPendingDeletion()
        && HasPendingSameNameDeletion(_journal.GetAll(), change);

    /// <summary>
    /// Whether another document under the upload's folder and name has a removal headed
    /// for the server.
    /// </summary>
    /// <remarks>
    /// The document given as apartFrom is left out of the look.
    /// </remarks>
    private bool HasPendingSameNameDeletion(IReadOnlyList<LocalChange> changes,
                                            LocalChange upload,
                                            Guid? apartFrom = null) =>
        changes.Any(change => change is { IsDocument: true, Type: ChangeTypes.Deleted }
                              && change.LocalId != upload.LocalId
                              && change.LocalId != apartFrom
                              && change.CloudParentId == upload.CloudParentId
                              && NameComparer.Equals(change.Name, upload.Name)
                              && IsHeadedForTheServer(change, changes));

    /// <summary>Whether a deletion will still reach the server.</summary>
    /// <remarks>
    /// A deletion of a document the server has not been given yet only counts while an
    /// upload of that document may still take it there; otherwise waiting for it would
    /// hold the upload for no order at all.
    /// </remarks>
    private bool IsHeadedForTheServer(LocalChange deletion, IReadOnlyList<LocalChange> changes)
    {
        // A deletion given up on will never be sent.
        if (IsGivenUpOn(deletion))
            return false;

        if (deletion.CloudId is not null)
            return true;

        return changes.Any(change => change.LocalId == deletion.LocalId && IsLiveUpload(change));
    }

    /// <summary>An upload that a push may still take for the server.</summary>
    /// <remarks>
    /// With the same not-left-behind conditions as a deletion: a change given up on is not
    /// coming round to be taken again.
    /// </remarks>
    private bool IsLiveUpload(LocalChange change) =>
        change.Type is ChangeTypes.Content or ChangeTypes.Deleted && !IsGivenUpOn(change);

    /// <summary>Whether a change has been given up on and cannot still come round to be taken.</summary>
    private bool IsGivenUpOn(LocalChange change) =>
        NonRetriableFailureBudget.IsSpent(change) || _changesRefusedSinceReplay.ContainsKey(change.ChangeId);

    /// <summary>The place a document or folder change is about, for comparing changes about the same name.</summary>
    /// <remarks>
    /// Folder and name together, never the name alone: sync mirrors a whole folder, so
    /// names recur between folders, and a name alone would let one folder's deletion
    /// hold another folder's unrelated upload.
    /// </remarks>
    private static string PlaceKey(LocalChange change) =>
        change.CloudParentId.ToString(CultureInfo.InvariantCulture) + "/" + change.Name;

    /// <summary>The documents of each name with a removal in the journal still headed for the server.</summary>
    /// <remarks>
    /// A removal of a document the server does not have counts only while a live upload
    /// of that document is in the journal.
    /// </remarks>
    private ILookup<string, Guid> DocumentsBeingDeletedByName(IReadOnlyList<LocalChange> changes)
    {
        var documentsBeingUploaded = changes
            .Where(IsLiveUpload)
            .Select(change => change.LocalId)
            .ToHashSet();

        return changes
            .Where(change => change is { IsDocument: true, Type: ChangeTypes.Deleted }
                             && !IsGivenUpOn(change)
                             && (change.CloudId is not null || documentsBeingUploaded.Contains(change.LocalId)))
            .ToLookup(PlaceKey, change => change.LocalId, NameComparer);
    }

    /// <summary>
    /// Takes the given changes back off the line, leaving the journal with nothing about
    /// their work.
    /// </summary>
    private void TakeOutOfTheJournal(IReadOnlyList<LocalChange> heldUploads)
    {
        // Each change leaves the journal before its hold is dropped, both under the caller's
        // _gate.
        foreach (var heldUpload in heldUploads)
        {
            RemoveFromJournal(heldUpload.ChangeId);
            _heldUploads.Remove(heldUpload.ChangeId);
        }
    }

    /// <summary>
    /// Takes a change off the journal, and with it the identity a push reading the
    /// journal would take for handing it on.
    /// </summary>
    /// <remarks>
    /// Every removal of a change goes through here, so none of them leaves the identity
    /// standing for a change that is gone from the journal.
    /// </remarks>
    private void RemoveFromJournal(Guid changeId)
    {
        // The journal entry and its claim go together, so no claim outlives its change.
        _journal.Remove(changeId);
        changeClaims.Forget(changeId);
    }

    /// <summary>Whether the user has taken the document with this identity off their drive.</summary>
    /// <remarks>
    /// No answer leaves only a document the user did not take off, or one sync did.
    /// </remarks>
    private bool HasLeftTheDriveByTheUsersHand(Guid localId) =>
        FindLeftTheDriveByTheUsersHand(localId) is not null;

    /// <summary>
    /// Reads the trash's own record of it leaving.
    /// </summary>
    /// <returns>
    /// Why the namesake does not pass for having just left the drive by the user's hand;
    /// null where it does.
    /// </returns>
    private string? WhyNotJustLeftTheDriveByTheUsersHand(Guid localId)
    {
        // Checked in this order so the log carries the first reason found. A document still on the
        // drive is turned away before the trash is read.
        if (_fileTree.TryGetNode(localId, out _))
            return "the namesake is still on the drive";

        var trashed = _documentTrash.Find(localId);

        if (trashed is null)
            return "the trash has no record of the namesake leaving the drive";

        if (!ByTheUsersHand.Contains(trashed.Reason))
            return "sync took the namesake off the drive, not the user";

        // The window is inclusive. A document that left at 10:00 with the five-minute window
        // passes at exactly 10:05 and fails at 10:05:01.
        if (!IsWithinTakeoverWindow(trashed, timeProvider.GetUtcNow()))
            return "the namesake left the drive longer ago than the takeover window";

        return null;
    }

    private void LogTurnedAway(LocalChange upload, Guid namesakeLocalId, string reason) =>
        _logger.Info("Not taking the namesake's identity over; the upload waits for its deletion instead.",
                     reason, upload.NodePath, upload.LocalId, namesakeLocalId);

    /// <summary>
    /// Whether a record of the user taking a document off the drive exists inside the
    /// takeover window, by any reason that stands for it happening.
    /// </summary>
    /// <remarks>
    /// The cheap ground for trusting a take-over at all, from one read rather than one read
    /// per document of the name.
    /// </remarks>
    private bool HasAnyDocumentJustLeftTheDriveByTheUsersHand()
    {
        var now = timeProvider.GetUtcNow();

        // One LastRecordedAt read per reason rather than one lookup per document. Any user-hand
        // record inside the window makes this true, even one for another document. The namesake's
        // own record is checked afterwards.
        return ByTheUsersHand.Any(reason =>
            _documentTrash.LastRecordedAt(reason) is { } recordedAt
            && now - recordedAt <= TakeoverWindow);
    }

    /// <summary>
    /// Reads the trash's record of the user taking the document off the drive.
    /// </summary>
    /// <returns>Null where the user did not put the document off the drive at all.</returns>
    private TrashedDocument? FindLeftTheDriveByTheUsersHand(Guid localId)
    {
        // A document still on the drive has not left it.
        if (_fileTree.TryGetNode(localId, out _))
            return null;

        var trashed = _documentTrash.Find(localId);

        if (trashed is null || !ByTheUsersHand.Contains(trashed.Reason))
            return null;

        return trashed;
    }

    /// <summary>
    /// Whether an upload still has a document worth sending: one on the drive, or one that
    /// left it by the sync's doing rather than the user's.
    /// </summary>
    private bool HasADocumentToUpload(LocalChange upload)
    {
        // A document that left through GoneFromServer or RolledBack still counts as worth sending.
        // One the user removed, or one off the drive with no trash record, does not.
        return _fileTree.TryGetNode(upload.LocalId, out _)
               || _documentTrash.Find(upload.LocalId)?.Reason is TrashReason.GoneFromServer or TrashReason.RolledBack;
    }
}
