/*
 * Base class for a node in the local file tree that records its link to a cloud file: identifiers,
 * parent, account, timestamps, pending local changes and content sync state. CloudId can only be
 * set by an object initializer or by AssignCloudId, and both paths stamp CloudIdUpdatedAt when the
 * value actually changes. The explicit IFile members expose the cloud identifiers. Subclasses
 * define IsSyncable, which gates IsReadyToSync together with a parent and an account.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Common.Extensions;
using Newtonsoft.Json;
using IxraRia.Drive.Application.Services.Sync.Outcome;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

public abstract class FileNode : IFileNode, ILocalNode, IFile
{
    private long? _cloudParentId;
    private long? _cloudId;
    private string _path;
    public virtual Guid LocalId { get; set; } = Guid.NewGuid();

    protected FileNode(string path, bool isDocument)
    {
        _path = path;
        IsDocument = isDocument;
        CreationTime = DateTime.UtcNow;
        LastWriteTime = DateTime.UtcNow;
        LastAccessTime = DateTime.UtcNow;
    }

    public virtual string Path { get => _path; set => _path = value; }
    public virtual string Name => Path.GetFileName();
    /// <summary>
    /// The init accessor goes through AssignCloudId, so setting CloudId in an object initializer
    /// also records CloudIdUpdatedAt.
    /// </summary>
    public virtual long? CloudId { get => _cloudId; init => AssignCloudId(value); }

    [JsonIgnore]
    public DateTime? CloudIdUpdatedAt { get; private set; }

    private static readonly ILogger _logger = LogManager.GetLogger();

    public virtual long? CloudParentId
    {
        get => _cloudParentId;
        set
        {
            // A warning and a stack trace are logged only when an existing value is cleared to
            // null. Setting a value where there was none, or replacing one value with another, is
            // not logged.
            if (_cloudParentId.HasValue && !value.HasValue)
            {
                _logger.Warn($"Not null {nameof(CloudParentId)} replaced with null!");
                _logger.DebugStack();
            }
            _cloudParentId = value;
        }
    }

    /// <summary>
    /// A node that has no CloudId reports -1 here instead of null.
    /// </summary>
    long IFile.Id => CloudId ?? -1;
    long? IFile.ParentId => CloudParentId;
    public virtual long AccountId { get; set; }
    public virtual bool IsDocument { get; set; }
    public virtual bool IsDirectory => !IsDocument;
    public virtual bool IsReadonly { get; set; }
    public virtual bool IsNewLocal => !CloudId.HasValue;
    public abstract bool IsSyncable { get; }
    public virtual DateTime? CloudUpdatedAt { get; set; }
    public virtual ChangeTypes LocalChanges { get; set; }
    public virtual ContentSyncStates ContentState { get; set; }
    /// <summary>
    /// Any nonzero LocalChanges value counts as having changes.
    /// </summary>
    public bool HasLocalChanges => LocalChanges != 0;

    /// <summary>
    /// For example, a syncable node with CloudParentId 5 but AccountId 0 is not ready.
    /// </summary>
    public virtual bool IsReadyToSync =>
        IsSyncable && CloudParentId.HasValue && AccountId != 0;

    /// <summary>
    /// They are set only if node changes account or moves out!
    /// Only one of them can be not null.
    /// Apply them:
    /// 1. Query Cloud for changes
    /// 2. Apply changes by using old values
    /// 3. Save changes to Cloud (all again)
    /// 4. All changes now are original!
    /// </summary>
    public virtual long? OldAccountId { get; set; }
    public virtual long? OldParentId { get; set; }
    public virtual string OldPath { get; set; }
    /// <summary>
    /// A non-null value means that the node itself or its content is broken.
    /// </summary>
    public virtual string Error { get; set; }
    private DateTime _creationTime;
    public virtual DateTime CreationTime { get => _creationTime; set => _creationTime = value; }
    public virtual DateTime LastWriteTime { get; set; }
    public virtual DateTime LastAccessTime { get; set; }

    /// <summary>
    /// The last argument is always 0 in this base implementation.
    /// </summary>
    public virtual NodeMetadata GetMetadata() =>
        new(Name, CreationTime, LastAccessTime, LastWriteTime, 0);

    public override string ToString() => $"LocalChanges: {LocalChanges} " +
        $"ContentState: {ContentState} {Path.Quotes()} LocalId: {LocalId} " +
        $"CloudId: {CloudId} CloudParentId: {CloudParentId} " +
        $"CloudUpdatedAt: {CloudUpdatedAt} AccountId: {AccountId}";

    internal void AssignCloudId(long? value)
    {
        // If the value is unchanged, including null to null, the method returns early and
        // CloudIdUpdatedAt keeps its earlier time.
        if (_cloudId == value) return;

        // The first assignment is not logged. Replacing a value, or clearing it to null, is logged
        // and still updates the timestamp.
        if (_cloudId.HasValue)
            _logger.Debug("CloudId replaced", _cloudId, value, Path);

        _cloudId = value;

        CloudIdUpdatedAt = DateTime.UtcNow;
    }
}
