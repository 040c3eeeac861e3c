/*
 * Loads the server-side state for a source entry and its target directory, wraps each with its
 * local tree node, and passes the pair to the injected rule set. Items marked new locally skip the
 * repository and reach the rules with a null entity, while an existing target that cannot be found
 * denies at once. Repository calls run one after another, target first, then source.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Repositories;
using IxraRia.Drive.Application.FileSystem.FileTree;
using Directory = IxraRia.Core.Domain.Entities.Directory;
using Document = IxraRia.Core.Domain.Entities.Document;

namespace IxraRia.Drive.Application.Services.Validation;

public sealed class MoveValidationService(
    IDirectoryRepository directories,
    IDocumentRepository documents,
    IMoveValidationRuleSet moveValidationRuleSet) : IMoveValidationService
{
    private readonly IDirectoryRepository _directories = directories ?? throw new ArgumentNullException(nameof(directories));
    private readonly IDocumentRepository _documents = documents ?? throw new ArgumentNullException(nameof(documents));
    private readonly IMoveValidationRuleSet _moveValidationRuleSet = moveValidationRuleSet ?? throw new ArgumentNullException(nameof(moveValidationRuleSet));

    public MoveValidationService(IDirectoryRepository directories, IDocumentRepository documents)
        : this(directories, documents, new DefaultMoveValidationRuleSet())
    {
    }

    /// <summary>
    /// Returns Deny for lookup problems the caller can report, but throws for null arguments and
    /// for entry types other than Document and Directory.
    /// </summary>
    public async Task<ValidateResult> CanMove(
        IFileNode sourceEntryNode,
        FileEntryType sourceEntryType,
        IDirectoryNode targetDirectoryNode,
        MoveOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(sourceEntryNode);
        ArgumentNullException.ThrowIfNull(targetDirectoryNode);
        ArgumentNullException.ThrowIfNull(context);

        Directory? targetDirectory = null;

        // target can be new
        if (!targetDirectoryNode.IsNewLocal)
        {
            // Directories are fetched by account id and their own id; the target lookup happens
            // before the source type is examined, so a missing target denies even an unsupported
            // entry type.
            targetDirectory = await _directories.Get(targetDirectoryNode.AccountId, targetDirectoryNode.Id).ConfigureAwait(false);
            if (targetDirectory is null)
            {
                return ValidateResult.Deny("Cannot find target directory.");
            }
        }

        switch (sourceEntryType)
        {
            case FileEntryType.Document:
                // The cast relies on sourceEntryType matching the node's real type; a mismatch
                // throws InvalidCastException rather than returning a denial.
                var sourceDocumentNode = (IDocumentNode)sourceEntryNode;
                Document? documentToMove = null;

                // source document can be new
                if (!sourceEntryNode.IsNewLocal)
                {
                    // Documents are fetched by account, parent directory id and their own id, so
                    // an existing document whose node has no parent id cannot be looked up and is
                    // denied.
                    if (!sourceEntryNode.ParentId.HasValue)
                    {
                        return ValidateResult.Deny(
                            "Cannot read the server state of a document whose parent has no cloud id.");
                    }

                    // A null result is not treated as an error; the rules then see a document
                    // without a server entity, and their server-state checks allow by default.
                    documentToMove = await _documents.Get(
                        sourceEntryNode.AccountId,
                        sourceEntryNode.ParentId.Value,
                        sourceEntryNode.Id).ConfigureAwait(false);
                }

                return _moveValidationRuleSet.ValidateMoveDocument(
                    new MetaDocument(sourceDocumentNode, documentToMove),
                    new MetaDirectory(targetDirectoryNode, targetDirectory));
                
            case FileEntryType.Directory:
                var sourceDirectoryNode = (IDirectoryNode)sourceEntryNode;
                
                Directory? directoryToMove = null;

                if (!sourceEntryNode.IsNewLocal)
                {
                    // Unlike the target, a missing source directory is not denied; a null result
                    // goes to the rules, which then skip their server-state checks.
                    directoryToMove = await _directories.Get(sourceEntryNode.AccountId, sourceEntryNode.Id).ConfigureAwait(false);
                }

                return _moveValidationRuleSet.ValidateMoveDirectory(
                    new MetaDirectory(sourceDirectoryNode, directoryToMove),
                    new MetaDirectory(targetDirectoryNode, targetDirectory));
                
            default:
                throw new InvalidOperationException($"Unsupported entry type: '{sourceEntryType}'.");
        }
    }
}
