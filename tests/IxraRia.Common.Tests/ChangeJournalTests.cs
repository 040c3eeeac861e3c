using IxraRia.Common.Journaling;

namespace IxraRia.Common.Tests;

public class ChangeJournalTests
{
    private sealed record Entry(Guid Id, string Name);

    private sealed class EntryJournal(string path) : ChangeJournal<Guid, Entry>(path, "journal-password", schemeVersion: 1)
    {
        protected override Guid GetIdentity(Entry item) => item.Id;

        public long Append(Entry upserted, params Guid[] removed) => AppendChange(removed, [upserted]);

        public IReadOnlyList<JournaledChange<Guid, Entry>> Pending() => ReadPendingChanges();
    }

    [Fact]
    public void A_restart_replays_the_changes_the_last_snapshot_does_not_hold()
    {
        using var folder = new TempFolder();
        var path = folder.File("tree.journal");
        var first = new Entry(Guid.NewGuid(), "first");
        var second = new Entry(Guid.NewGuid(), "second");

        var journal = new EntryJournal(path);
        var snapshotSequence = journal.Append(first);
        journal.Append(second, first.Id);
        journal.OnSnapshotSaved(snapshotSequence);

        var restarted = new EntryJournal(path);
        var pending = restarted.Pending();

        var change = Assert.Single(pending);
        Assert.Equal(second, Assert.Single(change.UpsertedItems));
        Assert.Equal(first.Id, Assert.Single(change.RemovedKeys));
        Assert.True(restarted.HasPendingRecordFor(second.Id));
        Assert.Equal(snapshotSequence + 1, restarted.LastAppendedSequence);
    }

    [Fact]
    public void A_journal_under_another_password_replays_nothing()
    {
        using var folder = new TempFolder();
        var path = folder.File("tree.journal");
        new EntryJournal(path).Append(new Entry(Guid.NewGuid(), "secret"));

        var other = new OtherPasswordJournal(path);

        Assert.Empty(other.Pending());
    }

    private sealed class OtherPasswordJournal(string path) : ChangeJournal<Guid, Entry>(path, "another-password", schemeVersion: 1)
    {
        protected override Guid GetIdentity(Entry item) => item.Id;

        public IReadOnlyList<JournaledChange<Guid, Entry>> Pending() => ReadPendingChanges();
    }
}
