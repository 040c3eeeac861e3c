using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.DataAccess.Clients;
using Directory = IxraRia.Core.Domain.Entities.Directory;

namespace IxraRia.Drive.Application.Services.Sync.Outcome.Storages;

public interface IRemoteStorage
{
    Task<bool> IsAvailable(CancellationToken cancellationToken);

    Task<List<Directory>> GetDirectories(long accountId, long parentDirectoryId, bool ignoreCache);
    Task<List<Document>> GetDocuments(long accountId, long parentDirectoryId, bool ignoreCache);

    Task<Directory?> FindDirectory(long accountId, long directoryId, bool ignoreCache);
    Task<Directory?> FindDirectory(long accountId, long parentDirectoryId, string directoryName, bool ignoreCache);
    /// <summary>
    /// Returns a non-nullable Directory, whose id is the parentDirectoryId a later child create
    /// takes.
    /// </summary>
    Task<Directory> CreateDirectory(long accountId, long parentDirectoryId, string newDirectoryName);
    /// <summary>
    /// DeleteDirectory and DeleteDocument take no parent id, while the rename and find calls do.
    /// </summary>
    Task DeleteDirectory(long accountId, long directoryId);
    Task<Directory> RenameDirectory(long accountId, long parentDirectoryId, long directoryId, string newDirectoryName);
    /// <summary>
    /// Reports the cloud call's outcome shape rather than collapsing it: at
    /// the move entry an unreachable-destination miss is [typed] as not
    /// identified, which the shared applier's additive provenance blame
    /// exemption can evaluate (stale = message <c>DirectoryNotFound</c> from
    /// the MOVE path itself, attributed provenance, a registered witness,
    /// ≥ 2 attempts — never the rename handler's same-name lookup
    /// fallback, which superseded the submission shape).
    /// </summary>
    Task<MoveDirectoryResult> MoveDirectory(long accountId, long directoryId, long targetAccountId, long targetParentDirectoryId);

    Task<Document?> FindDocument(long accountId, long parentDirectoryId, long documentId, bool ignoreCache);
    Task<Document?> FindDocument(long accountId, long parentDirectoryId, string documentName, bool ignoreCache);
    /// <summary>
    /// Only CreateDocument and UpdateDocument take progress and a cancellation token.
    /// CreateDocumentFromBlobSignedId and the other calls cannot be cancelled by token.
    /// </summary>
    Task<Document> CreateDocument(long accountId, long parentDirectoryId, string newDocumentName, string originalPath, string newBlobPath, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task<Document> CreateDocumentFromBlobSignedId(long accountId, long parentDirectoryId, string newDocumentName, string blobSignedId);
    Task<Document> UpdateDocument(long accountId, long parentDirectoryId, long documentId, string newDocumentName, string? newBlobPath = null, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task DeleteDocument(long accountId, long documentId);
    /// <summary>
    /// Restore exists only for documents. There is no directory counterpart here.
    /// </summary>
    Task RestoreDocument(long accountId, long documentId);
    /// <summary>
    /// Moves can cross accounts, since the source and target account ids are separate. The Document
    /// is returned directly, whereas MoveDirectory returns a MoveDirectoryResult describing the
    /// outcome shape.
    /// </summary>
    Task<Document> MoveDocument(long accountId, long documentId, long targetAccountId, long targetDirectoryId);
}
