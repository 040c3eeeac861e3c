using System.ComponentModel;
using Newtonsoft.Json;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// Keeps documents in trash until they can be restored or permanently deleted.
/// A document that is already in the trash is not added again.
/// This trash is local only, it is not transferred to server.
/// 
/// File format planned versioning is supported by <see cref="DocumentTrashContents.SchemaVersion"/>.
/// </summary>
[Localizable(false)]
public sealed class DocumentTrash : IDocumentTrash
{
    // Extension for a temporary file during the atomic file write
    private const string TempExtension = ".tmp";

    private readonly string _trashFilePath;
    private readonly TimeProvider _timeProvider;
    // null until the file is first accessed
    private Dictionary<Guid, TrashedDocument>? _documents;

    private readonly ILogger _logger = LogManager.GetLogger();
    private readonly object _lock = new();
    private Dictionary<TrashReason, DateTimeOffset> _lastRecordedAtByReason = new();

    public DocumentTrash(DriveApplicationSettings driveApplicationSettings, TimeProvider timeProvider)
    {
        _trashFilePath = driveApplicationSettings.TrashFilePath;
        _timeProvider = timeProvider;

        PathUtils.ValidateNonRootPath(_trashFilePath);
        PathUtils.ValidatePathDoesNotContainTraversals(_trashFilePath);
    }

    public void Add(Guid localId, string pathAtDelete, TrashReason reason)
    {
        lock (_lock)
        {
            var items = GetOrLoad();
            var document = new TrashedDocument
            {
                LocalId = localId,
                PathAtDelete = pathAtDelete,
                Reason = reason,
                DeletedAt = _timeProvider.GetUtcNow()
            };

            // A document already in the trash keeps its first entry and DeletedAt. Nothing is
            // saved, recorded or logged for the repeat.
            if (!items.TryAdd(localId, document))
            {
                return;
            }

            // This saves before updating the per-reason index. If Save throws, the cache is
            // dropped, and the next access rebuilds both from disk.
            Save(items);
            RecordAsLatest(document);
            _logger.Info("Document moved to the trash", localId, pathAtDelete, reason);
        }
    }

    public bool Contains(Guid localId)
    {
        lock (_lock)
        {
            return GetOrLoad().ContainsKey(localId);
        }
    }

    /// <inheritdoc />
    public TrashedDocument? Find(Guid localId)
    {
        lock (_lock)
        {
            return GetOrLoad().GetValueOrDefault(localId);
        }
    }

    public void Remove(Guid localId)
    {
        lock (_lock)
        {
            var items = GetOrLoad();

            // Removing an id that is not present does nothing and does not rewrite the file.
            if (!items.Remove(localId))
            {
                return;
            }

            Save(items);
        }
    }

    public IReadOnlyList<TrashedDocument> GetAll()
    {
        lock (_lock)
        {
            // This returns a copy, so callers can enumerate it outside the lock.
            return [.. GetOrLoad().Values];
        }
    }

    /// <summary>
    /// The result is null when no loaded or added document has this reason. Remove does not lower
    /// the value.
    /// </summary>
    public DateTimeOffset? LastRecordedAt(TrashReason reason)
    {
        lock (_lock)
        {
            // Force a load if not already loaded
            GetOrLoad();
            return _lastRecordedAtByReason.TryGetValue(reason, out var last)
                ? last
                : null;
        }
    }

    private Dictionary<Guid, TrashedDocument> GetOrLoad()
    {
        // The file is read on first access, and again after a failed Save has cleared the cache.
        return _documents ??= Load();
    }

    private Dictionary<Guid, TrashedDocument> Load()
    {
        var documents = ReadFromDisk();
        // Rebuild the per-reason index against the contents we just loaded from disk.
        _lastRecordedAtByReason = new();
        foreach (var document in documents.Values)
        {
            RecordAsLatest(document);
        }

        return documents;
    }

    private Dictionary<Guid, TrashedDocument> ReadFromDisk()
    {
        if (!File.Exists(_trashFilePath))
        {
            return [];
        }

        try
        {
            var json = File.ReadAllText(_trashFilePath);
            var contents = JsonConvert.DeserializeObject<DocumentTrashContents>(json);

            if (contents == null)
            {
                _logger.Warn("Trash file is empty, starting from an empty trash", _trashFilePath);
                return [];
            }

            // ToDictionary throws on a duplicate LocalId. The catch below then discards the whole
            // file and starts from an empty trash.
            return contents.Documents.ToDictionary(document => document.LocalId);
        }
        catch (Exception ex)
        {
            // The trash is recoverable: losing it just means a restore is missed — no data is destroyed.
            _logger.Error(ex, "Failed to read the trash file, starting from an empty trash", _trashFilePath);
            return [];
        }
    }

    private void RecordAsLatest(TrashedDocument trashed)
    {
        // Only a strictly later DeletedAt replaces the stored value, so an equal timestamp keeps
        // the earlier one.
        if (!_lastRecordedAtByReason.TryGetValue(trashed.Reason, out var recordedAt) || trashed.DeletedAt > recordedAt)
        {
            _lastRecordedAtByReason[trashed.Reason] = trashed.DeletedAt;
        }
    }

    /// <summary>
    /// Written as JSON with a <see cref="DocumentTrashContents.SchemaVersion"/>.
    /// </summary>
    private sealed class DocumentTrashContents
    {
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        public List<TrashedDocument> Documents { get; set; } = [];
    }

    private void Save(Dictionary<Guid, TrashedDocument> documents)
    {
        string tmpFilePath = _trashFilePath + TempExtension;

        var contents = new DocumentTrashContents
        {
            Documents = documents.Values.ToList()
        };

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_trashFilePath)!);
            // The contents are written to a side file first and then moved over the target, so a
            // failed write does not touch the existing trash file.
            File.WriteAllText(tmpFilePath, JsonConvert.SerializeObject(contents, Formatting.Indented));
            File.Move(tmpFilePath, _trashFilePath, overwrite: true);
        }
        catch
        {
            // Drop the cache so the next access re-reads the true state from disk.
            _documents = null;
            throw;
        }
    }
}
