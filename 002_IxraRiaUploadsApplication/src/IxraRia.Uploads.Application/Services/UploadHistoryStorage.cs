using Newtonsoft.Json;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;
using IxraRia.Uploads.Application.Interfaces;
using IxraRia.Uploads.Application.ProcessUnits.UploadJob;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Keeps one profile's upload history: an encrypted snapshot of every job in the data file (the one before it kept
/// as <c>&lt;data file&gt;.bak</c>), and the changes since the snapshot in the journal. A restart reads the snapshot
/// and replays the journal; when the snapshot cannot be read, the previous one and its changes are read instead.
/// </summary>
public sealed class UploadHistoryStorage : IUploadHistoryStorage, IDisposable
{
    /// <summary>The suffix of the previous snapshot, kept while a new one is written.</summary>
    public const string BackupFileSuffix = ".bak";

    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(2);

    private readonly string _dataFilePath;
    private readonly IUploadHistoryJournal _journal;
    private readonly AesTextCipher _cipher = new(UploadHistoryJournal.Password);
    private readonly IxraRia.Common.Debouncer _debouncer = new(TimeProvider.System);
    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _lock = new();
    private readonly object _writeLock = new();

    private PendingSnapshot? _pending;
    private long _lastTakenStamp;
    private long _lastWrittenStamp;

    public UploadHistoryStorage(string dataFilePath, IUploadHistoryJournal journal)
    {
        ArgumentException.ThrowIfNullOrEmpty(dataFilePath);
        ArgumentNullException.ThrowIfNull(journal);

        _dataFilePath = dataFilePath;
        _journal = journal;
    }

    public long LastRecordedSequence => _journal.LastAppendedSequence;

    public IReadOnlyList<UploadJob> Load()
    {
        var jobs = new Dictionary<Guid, UploadJob>();
        var fromPreviousGeneration = false;

        if (TryRead(_dataFilePath, out var snapshot))
        {
            Add(jobs, snapshot);
        }
        else if (TryRead(_dataFilePath + BackupFileSuffix, out snapshot))
        {
            _logger.Warn("The upload history is read from its previous snapshot", _dataFilePath);
            Add(jobs, snapshot);
            fromPreviousGeneration = true;
        }

        var pending = fromPreviousGeneration ? _journal.ReadPendingForPreviousGeneration() : _journal.ReadPending();
        foreach (var change in pending)
        {
            foreach (var removedJobId in change.RemovedKeys)
            {
                jobs.Remove(removedJobId);
            }

            Add(jobs, change.UpsertedItems);
        }

        return jobs.Values.ToList();
    }

    public void RecordChange(IReadOnlyList<Guid> removedJobIds, IReadOnlyList<UploadJob> upsertedJobs)
    {
        _journal.Append(removedJobIds, upsertedJobs);
    }

    public void SaveNow(IReadOnlyList<UploadJob> snapshot, long coveredSequence)
    {
        PendingSnapshot save;
        lock (_lock)
        {
            // This snapshot is newer than any deferred one, which is therefore dropped.
            _pending = null;
            save = new PendingSnapshot(snapshot, coveredSequence, ++_lastTakenStamp);
        }

        _debouncer.Cancel();
        Write(save);
    }

    public void SaveDeferred(IReadOnlyList<UploadJob> snapshot, long coveredSequence)
    {
        lock (_lock)
        {
            _pending = new PendingSnapshot(snapshot, coveredSequence, ++_lastTakenStamp);
        }

        _debouncer.Call(WritePending, SaveDelay);
    }

    /// <summary>Writes the deferred snapshot now, and completes once no write is running.</summary>
    public Task WhenIdleAsync()
    {
        return Task.Run(() =>
        {
            WritePending();
            lock (_writeLock)
            {
            }
        });
    }

    /// <summary>Writes the deferred snapshot, so the end of a login does not lose it.</summary>
    public void Dispose()
    {
        WritePending();
        _debouncer.Dispose();
    }

    private void WritePending()
    {
        PendingSnapshot? save;
        lock (_lock)
        {
            save = _pending;
            _pending = null;
        }

        if (save is not null)
        {
            Write(save);
        }
    }

    private void Write(PendingSnapshot save)
    {
        lock (_writeLock)
        {
            // A snapshot taken before the one already written would put an older history back.
            if (save.Stamp < _lastWrittenStamp)
            {
                return;
            }

            try
            {
                var json = JsonConvert.SerializeObject(new HistoryFile
                {
                    SchemeVersion = UploadHistoryJournal.SchemeVersion,
                    Jobs = save.Jobs.ToList()
                });
                AtomicFile.WriteAllBytes(_dataFilePath, _cipher.Encrypt(json), _dataFilePath + BackupFileSuffix);
                _lastWrittenStamp = save.Stamp;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to save the upload history", _dataFilePath);
                return;
            }

            _journal.OnSnapshotSaved(save.Sequence);
        }
    }

    private bool TryRead(string path, out IReadOnlyList<UploadJob> jobs)
    {
        jobs = [];
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var json = _cipher.Decrypt(AtomicFile.ReadAllBytesSharingReplace(path));
            var file = JsonConvert.DeserializeObject<HistoryFile>(json);
            if (file?.SchemeVersion != UploadHistoryJournal.SchemeVersion)
            {
                _logger.Warn("The upload history was written under another scheme", path, file?.SchemeVersion);
                return false;
            }

            jobs = file.Jobs.Where(job => job is not null).ToList();
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e, "Failed to read the upload history", path);
            return false;
        }
    }

    private static void Add(Dictionary<Guid, UploadJob> jobs, IEnumerable<UploadJob> upserted)
    {
        foreach (var job in upserted)
        {
            jobs[job.Id] = job;
        }
    }

    private sealed record PendingSnapshot(IReadOnlyList<UploadJob> Jobs, long Sequence, long Stamp);

    private sealed class HistoryFile
    {
        [JsonProperty("schemeVersion")]
        public int SchemeVersion { get; set; }

        [JsonProperty("jobs")]
        public List<UploadJob> Jobs { get; set; } = [];
    }
}
