using Newtonsoft.Json;
using System.Text;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Common.Journaling;

/// <summary>
/// <para>Journals each change set under a rising sequence, so that a restart reads back what changed after the last
/// snapshot instead of waiting for the next snapshot to hold it.</para>
/// <para>Two files hold the journal. <c>&lt;journal&gt;.seq</c> is the watermark of the last snapshot and the one
/// snapshot before it, as <c>"&lt;previousSequence&gt; &lt;sequence&gt;"</c>. A bare <c>"&lt;sequence&gt;"</c>
/// line reads as both sequences alike. <c>&lt;journal&gt;</c> is an append-only log of changes, each line
/// <c>"&lt;sequence&gt;&#160;&lt;base64 AES&gt;"</c> over a <see cref="JournaledChange{TKey,TItem}"/> stamped with
/// the scheme it was written under.</para>
/// <para>A snapshot holds every change through its sequence, so a pending change is one the snapshot does not yet
/// hold. Recovery reads the pending changes of the current snapshot, or of the previous one when the current snapshot
/// cannot be read. Once a snapshot is saved, the log is compacted down to the previous snapshot's sequence, so it holds
/// at most two snapshots' worth of changes.</para>
/// </summary>
/// <typeparam name="TKey">The key of a removed entry.</typeparam>
/// <typeparam name="TItem">The entry the change carries.</typeparam>
public abstract class ChangeJournal<TKey, TItem>
{
    /// <summary>The suffix of the file holding the watermark of the last snapshot and the one before it.</summary>
    private const string WatermarkSuffix = ".seq";

    private readonly string _journalFilePath;

    private readonly string _watermarkFilePath;

    /// <summary>The cipher over the journal's records.</summary>
    private readonly AesTextCipher _cipher;

    /// <summary>The scheme the process writes and reads under; a record written under another is left behind rather than misread as a change of this one.</summary>
    private readonly int _schemeVersion;

    /// <summary>The serialiser settings the journal's records are read back with.</summary>
    private readonly JsonSerializerSettings _readerSettings;

    /// <summary>Whether the journal has been read once; it is read lazily on first use, so a process that never changes anything does not read it.</summary>
    private bool _loaded;

    /// <summary>The sequence through which the journal has been copied down, so the copy runs once per new snapshot rather than once per change.</summary>
    private long _lastCompactedSequence;

    /// <summary>The sequence of the snapshot before the current one, whose pending changes the journal still holds so a restart that cannot read the current snapshot can recover them; read from the watermark.</summary>
    private long _previousSnapshotSequence;

    /// <summary>The sequence of the last snapshot, through which every change is already there; read from the watermark.</summary>
    private long _snapshotSequence;

    /// <summary>The sequence of the last change journaled, or of the last snapshot when none has been journaled since.</summary>
    private long _lastAppendedSequence;

    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>The lock every read and write of the journal's files and state is taken under.</summary>
    private readonly object _fileLock = new();

    /// <summary>The identities carried by each pending change, by the sequence of the record holding them — the changes not yet held by a snapshot.</summary>
    private readonly Dictionary<long, IReadOnlyList<Guid>> _pendingIdentitiesBySequence = [];

    /// <summary>How many pending records carry each identity, so an identity stops being pending only once no record carrying it remains.</summary>
    private readonly Dictionary<Guid, int> _pendingRecordsByIdentity = [];

    /// <summary>
    /// Reads off an item the identity it is journaled under.
    /// </summary>
    /// <param name="item">An item of a journaled change.</param>
    /// <returns>The identity of the item's record.</returns>
    protected abstract Guid GetIdentity(TItem item);

    /// <summary>Raises the journal under the given name, protected by the password and the scheme.</summary>
    protected ChangeJournal(string journalFilePath, string password, int schemeVersion, JsonSerializerSettings? readerSettings = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(journalFilePath);
        ArgumentException.ThrowIfNullOrEmpty(password);

        _journalFilePath = journalFilePath;
        _watermarkFilePath = journalFilePath + WatermarkSuffix;
        _cipher = new AesTextCipher(password);
        _schemeVersion = schemeVersion;
        _readerSettings = readerSettings ?? new JsonSerializerSettings();

        (_previousSnapshotSequence, _snapshotSequence) = ReadWatermark();
        _lastAppendedSequence = _snapshotSequence;
    }

    /// <summary>The sequence of the last snapshot, through which every change is already in it.</summary>
    public long SnapshotSequence
    {
        get
        {
            lock (_fileLock)
            {
                return _snapshotSequence;
            }
        }
    }

    /// <summary>The sequence of the last change the journal appended; the sequence of the last snapshot noted when nothing has since been journaled.</summary>
    public long LastAppendedSequence
    {
        get
        {
            lock (_fileLock)
            {
                EnsureLoaded();
                return _lastAppendedSequence;
            }
        }
    }

    /// <summary>Whether a pending record of the journal still carries the given identity.</summary>
    /// <param name="identity">The identity of an item's record.</param>
    /// <returns><see langword="true"/> when a change not yet held by a snapshot carries the identity.</returns>
    public bool HasPendingRecordFor(Guid identity)
    {
        lock (_fileLock)
        {
            EnsureLoaded();
            return _pendingRecordsByIdentity.ContainsKey(identity);
        }
    }

    /// <summary>
    /// Records that the snapshot at the given sequence has been saved: the watermark moves on to it, the previous
    /// snapshot becomes the one before it, and the journal is copied down to that previous snapshot's sequence; a
    /// sequence behind the last one noted is ignored. The watermark is raised before the compaction, so a crash
    /// between the two leaves the journal holding more than it needs rather than less.
    /// </summary>
    public void OnSnapshotSaved(long sequence)
    {
        lock (_fileLock)
        {
            EnsureLoaded();
            // An equal sequence still passes. An older save reported late must not move the
            // watermark back, since that would replay changes a newer snapshot already holds.
            if (sequence < _snapshotSequence)
            {
                return;
            }

            try
            {
                var previousSequence = _snapshotSequence;
                // The watermark goes to disk before the in-memory sequences change. If the write
                // fails, memory still agrees with disk and the next snapshot retries.
                WriteWatermark(previousSequence, sequence);

                _previousSnapshotSequence = previousSequence;
                _snapshotSequence = sequence;

                // Compaction runs once per new previous sequence, not on every save through it.
                if (previousSequence > _lastCompactedSequence)
                {
                    Compact(previousSequence);
                    _lastCompactedSequence = previousSequence;
                }

                // Only records through the previous snapshot stop being pending. Those past it
                // stay, for a restart that falls back to the previous snapshot. For example, with
                // a watermark of "10 25", the records from 11 on remain.
                DropPendingRecordsThrough(previousSequence);
            }
            catch (IOException exception) when (IsTransientOnUsersMachine(exception))
            {
                // Advancing the watermark and copying the log down both rewrite the journal's files, so the same
                // momentary holds — scanning, a browser download, AV — fail some of them spuriously; the next snapshot
                // retries.
                _logger.Warn(exception, "Failed to advance the change journal watermark; the next snapshot does",
                    _journalFilePath, sequence);
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to advance the change journal watermark",
                    _journalFilePath, sequence);
            }
        }
    }

    /// <summary>
    /// Journals a change set under the next sequence, so a restart reads it back instead of waiting for the snapshot
    /// holding it. A change set that cannot be journaled is logged and its sequence still returned; a restart then does
    /// not see it until a snapshot holds it.
    /// </summary>
    /// <param name="removedKeys">The keys of the removed entries.</param>
    /// <param name="upsertedItems">The added or modified entries.</param>
    /// <returns>The sequence the change was journaled under.</returns>
    protected long AppendChange(IReadOnlyList<TKey> removedKeys, IReadOnlyList<TItem> upsertedItems)
    {
        ArgumentNullException.ThrowIfNull(removedKeys);
        ArgumentNullException.ThrowIfNull(upsertedItems);

        lock (_fileLock)
        {
            EnsureLoaded();

            // The sequence is taken before the write, so a failed append still uses up its number
            // and the next change never reuses it.
            var sequence = ++_lastAppendedSequence;

            try
            {
                AppendLine(new JournaledChange<TKey, TItem>(Sequence: sequence, removedKeys, upsertedItems));
            }
            catch (Exception exception)
            {
                _logger.Error(exception, "Failed to journal a change",
                    _journalFilePath, removedKeys.Count, upsertedItems.Count);
                // Nothing reached the log, so no pending record is noted for this sequence.
                return sequence;
            }

            // The identities are noted only after the line is on disk, so an identity counts as
            // pending only when a restart could read it back.
            AddPendingRecord(sequence, upsertedItems.Select(GetIdentity).ToList());
            return sequence;
        }
    }

    /// <summary>The change sets journaled against the snapshot being restarted from, in the order they were changed.</summary>
    protected IReadOnlyList<JournaledChange<TKey, TItem>> ReadPendingChanges()
    {
        lock (_fileLock)
        {
            EnsureLoaded();
            return ReadPendingAfter(_snapshotSequence);
        }
    }

    /// <summary>The change sets journaled against the previous snapshot, in the order they were changed, so a restart that cannot read the current snapshot recovers the changes it alone held.</summary>
    protected IReadOnlyList<JournaledChange<TKey, TItem>> ReadPendingChangesForPreviousGeneration()
    {
        lock (_fileLock)
        {
            EnsureLoaded();
            return ReadPendingAfter(_previousSnapshotSequence);
        }
    }

    /// <summary>
    /// Whether an I/O failure is a momentary hold on the users machine — a scan, a browser download, an antivirus pass
    /// — rather than a note that the files broke.
    /// </summary>
    private static bool IsTransientOnUsersMachine(IOException exception) =>
        Win32ErrorCodes.Of(exception) is
            ERROR_SHARING_VIOLATION or
            ERROR_LOCK_VIOLATION or
            ERROR_HANDLE_DISK_FULL or
            ERROR_DISK_FULL or
            ERROR_CANT_ACCESS_FILE;

    private const int ERROR_SHARING_VIOLATION = 32;

    private const int ERROR_LOCK_VIOLATION = 33;

    private const int ERROR_HANDLE_DISK_FULL = 39;

    private const int ERROR_DISK_FULL = 112;

    private const int ERROR_CANT_ACCESS_FILE = 1175;

    /// <summary>Reads the journal once, before the first use.</summary>
    private void EnsureLoaded()
    {
        // Every caller holds _fileLock, so the flag needs no other guard.
        if (_loaded)
        {
            return;
        }

        // The flag is set before reading, so a read that fails is not retried on every call; the
        // process carries on without what the log holds.
        _loaded = true;
        LoadFromDisk();
    }

    /// <summary>Rebuilds the in-memory state from the journal: the last sequence and the identities the journal still holds for the bridged generations.</summary>
    private void LoadFromDisk()
    {
        try
        {
            // Taking the max with the snapshot keeps new sequences ahead of it even when
            // compaction has emptied the log; an empty log counts as 0. For example, with a
            // snapshot of 25 and lines up to 31, the next change gets 32.
            _lastAppendedSequence = Math.Max(_snapshotSequence, ReadLines().Select(line => line.Sequence).DefaultIfEmpty(0).Max());

            // This starts from the previous snapshot, matching what DropPendingRecordsThrough
            // keeps pending.
            foreach (var change in ReadPendingAfter(_previousSnapshotSequence))
            {
                AddPendingRecord(change.Sequence, change.UpsertedItems.Select(GetIdentity).ToList());
            }
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to read the change journal; starting without what it holds",
                _journalFilePath);

            // Half-built counts would leave identities pending that no record holds, so both maps
            // are emptied together.
            _pendingIdentitiesBySequence.Clear();
            _pendingRecordsByIdentity.Clear();
        }
    }

    /// <summary>The change sets the log holds past the given sequence, in the order of their sequences; a record whose payload cannot be read is dropped with the fact of it noted.</summary>
    private IReadOnlyList<JournaledChange<TKey, TItem>> ReadPendingAfter(long sequence)
    {
        return
        [
            .. ReadLines()
                .Where(line => line.Sequence > sequence)
                .OrderBy(line => line.Sequence)
                .Select(line => ReadRecordOrNull(line.Payload))
                .OfType<JournaledChange<TKey, TItem>>()
        ];
    }

    /// <summary>Every line of the journal, in the order it was appended, the sequence read off each; a line missing one is skipped with the fact of it noted.</summary>
    private IReadOnlyList<(long Sequence, string Payload)> ReadLines()
    {
        if (!File.Exists(_journalFilePath))
        {
            return [];
        }

        var lines = new List<(long Sequence, string Payload)>();

        foreach (var line in File.ReadLines(_journalFilePath))
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var separator = line.IndexOf(' ');
            // A separator at 0 or none at all means there is no sequence. For example, "42 abc"
            // reads as sequence 42 with payload "abc".
            if (separator <= 0 || !long.TryParse(line.AsSpan(0, separator), out var sequence))
            {
                _logger.Warn("Skipping a change journal line that carries no sequence",
                    _journalFilePath);
                continue;
            }

            // The payload is kept as it stands, so Compact can write it back without decrypting
            // it.
            lines.Add((sequence, line[(separator + 1)..]));
        }

        return lines;
    }

    /// <summary>Writes one sealed change, flushed, at the end of the journal.</summary>
    private void AppendLine(JournaledChange<TKey, TItem> change)
    {
        var line = Serialize(change);

        // FileMode.Append creates the log when it is absent.
        using var stream = new FileStream(_journalFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        using var writer = new StreamWriter(stream, Encoding.UTF8);

        // Each change takes exactly one line. A crash mid-write leaves at most a partial last
        // line, which then fails to decode and is skipped.
        writer.WriteLine(line);
        writer.Flush();
        stream.Flush();
    }

    /// <summary>The change a line of the log carries, or none — a payload that cannot be decrypted or read, or one belonging to another scheme or holding no change, is skipped with the fact of it noted.</summary>
    private JournaledChange<TKey, TItem>? ReadRecordOrNull(string payload)
    {
        JournalRecord? record;
        string json;

        try
        {
            json = _cipher.Decrypt(Convert.FromBase64String(payload));
            record = JsonConvert.DeserializeObject<JournalRecord>(json, _readerSettings);
        }
        catch (Exception exception)
        {
            _logger.Warn(exception, "Skipping an unreadable change journal record",
                _journalFilePath);
            return null;
        }

        var change = record?.Change;
        // A record whose JSON lacks the lists deserialises with them null, so they are checked
        // before anyone iterates them.
        if (change is null || change.RemovedKeys is null || change.UpsertedItems is null)
        {
            _logger.Warn("Skipping a change journal record that carries no change",
                _journalFilePath);
            return null;
        }

        // The scheme is checked only once the record is known to be non-null.
        if (record!.SchemeVersion != _schemeVersion)
        {
            _logger.Warn("Skipping a change journal record written for another scheme",
                _journalFilePath, record.SchemeVersion, _schemeVersion);
            return null;
        }

        return record.Change;
    }

    /// <summary>Rewrites the journal without the lines through the given sequence, in the order they were appended.</summary>
    private void Compact(long sequence)
    {
        var remaining = new StringBuilder();

        foreach (var line in ReadLines().Where(line => line.Sequence > sequence))
        {
            // The payloads are copied as they stand, so compaction never re-encrypts and keeps the
            // appended order.
            remaining.AppendLine($"{line.Sequence} {line.Payload}");
        }

        // The rewrite is atomic, so a crash during compaction leaves the old, longer log rather
        // than a truncated one.
        AtomicFile.WriteAllBytes(_journalFilePath, Encoding.UTF8.GetBytes(remaining.ToString()));
    }

    /// <summary>Notes the identities the change stored against a sequence carries, so they count as pending until a snapshot holds that change.</summary>
    private void AddPendingRecord(long sequence, IReadOnlyList<Guid> identities)
    {
        // A change that upserted nothing carries no identity, so it is not tracked.
        if (identities.Count == 0)
        {
            return;
        }

        _pendingIdentitiesBySequence[sequence] = identities;

        foreach (var identity in identities)
        {
            // The counts let one identity be pending in several records. For example, an identity
            // in records 11 and 14 counts 2, drops to 1 once 11 is dropped, and stops being
            // pending after 14.
            _pendingRecordsByIdentity[identity] = _pendingRecordsByIdentity.GetValueOrDefault(identity) + 1;
        }
    }

    /// <summary>Drops the records through the given sequence, by each identity they carry.</summary>
    private void DropPendingRecordsThrough(long sequence)
    {
        // The matching entries are copied first because removing from the dictionary while
        // enumerating it would throw.
        foreach (var (recordSequence, identities) in _pendingIdentitiesBySequence.Where(x => x.Key <= sequence).ToList())
        {
            _pendingIdentitiesBySequence.Remove(recordSequence);

            foreach (var identity in identities)
            {
                var remaining = _pendingRecordsByIdentity.GetValueOrDefault(identity) - 1;

                // A count that would reach zero or go below removes the identity, so
                // HasPendingRecordFor turns false.
                if (remaining > 0)
                {
                    _pendingRecordsByIdentity[identity] = remaining;
                }
                else
                {
                    _pendingRecordsByIdentity.Remove(identity);
                }
            }
        }
    }

    /// <summary>Reduces one change to the line it is appended under — the sequence it was taken for, then the encrypted record stamped with the scheme.</summary>
    private string Serialize(JournaledChange<TKey, TItem> change)
    {
        var json = JsonConvert.SerializeObject(new JournalRecord(_schemeVersion, change));
        return $"{change.Sequence} {Convert.ToBase64String(_cipher.Encrypt(json))}";
    }

    /// <summary>Writes the watermark, refreshed on disk before the log is copied down, so a crash between the two cannot leave the log holding less than the watermark says it needs.</summary>
    private void WriteWatermark(long previousSequence, long sequence)
    {
        var watermark = $"{previousSequence} {sequence}";
        AtomicFile.WriteAllBytes(_watermarkFilePath, Encoding.UTF8.GetBytes(watermark));
    }

    /// <summary>The sequences the last and the previous snapshot have both been saved through; zero for either when the watermark is absent or no longer readable, so a corrupt one cannot fail the start that follows it. A watermark in the bare "&lt;sequence&gt;" shape reads as both sequences alike, which makes the previous-generation bridge empty until the next snapshot rewrites the watermark in the current shape.</summary>
    private (long PreviousSequence, long Sequence) ReadWatermark()
    {
        try
        {
            if (!File.Exists(_watermarkFilePath))
            {
                return (0, 0);
            }

            var parts = File.ReadAllText(_watermarkFilePath).Split(' ', StringSplitOptions.RemoveEmptyEntries);

            // The bare one-number shape sets both sequences to the same value, so nothing past the
            // previous snapshot is bridged until the next save.
            if (parts.Length == 1 && long.TryParse(parts[0], out var sequence))
            {
                return (sequence, sequence);
            }

            if (parts.Length == 2
                && long.TryParse(parts[0], out var previousSequence)
                && long.TryParse(parts[1], out sequence))
            {
                return (previousSequence, sequence);
            }

            // An unparsable watermark reads as zero, so every record in the log is replayed.
            return (0, 0);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "Failed to read the change journal watermark; replaying every record",
                _watermarkFilePath);
            return (0, 0);
        }
    }

    /// <summary>The shape a journal line is read back through, naming the scheme the change was written under alongside it.</summary>
    private sealed record JournalRecord(int SchemeVersion, JournaledChange<TKey, TItem> Change);
}

/// <summary>One change journaled under a sequence — the keys a change removed and the entries it added or modified — tagged with the order it happened in.</summary>
/// <typeparam name="TKey">The key of a removed entry.</typeparam>
/// <typeparam name="TItem">The entry the change carries.</typeparam>
/// <param name="Sequence">The sequence the change is journaled under.</param>
/// <param name="RemovedKeys">The keys of the removed entries.</param>
/// <param name="UpsertedItems">The added or modified entries.</param>
public sealed record JournaledChange<TKey, TItem>(
    long Sequence,
    IReadOnlyList<TKey> RemovedKeys,
    IReadOnlyList<TItem> UpsertedItems);
