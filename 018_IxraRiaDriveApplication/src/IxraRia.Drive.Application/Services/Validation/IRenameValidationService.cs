/*
 * Asynchronously checks whether a file tree node of the given entry type may take a new name,
 * returning a ValidateResult.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Validation;

public interface IRenameValidationService
{
    Task<ValidateResult> CanRename(
        IFileNode sourceEntryNode,
        FileEntryType sourceEntryType,
        string newName,
        RenameOperationContext context);
}
