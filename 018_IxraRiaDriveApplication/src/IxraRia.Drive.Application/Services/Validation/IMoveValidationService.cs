/*
 * Asynchronously checks whether a file tree node of the given entry type may move into a target
 * directory, returning a ValidateResult.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Validation;

public interface IMoveValidationService
{
    Task<ValidateResult> CanMove(
        IFileNode sourceEntryNode,
        FileEntryType sourceEntryType,
        IDirectoryNode targetDirectoryNode,
        MoveOperationContext context);
}
