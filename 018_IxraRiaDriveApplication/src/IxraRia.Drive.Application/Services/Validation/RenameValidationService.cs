/*
 * Checks a rename by running CanRenameSpecification against the source node on a thread-pool task
 * and turning a failed check into a denial that carries the specification's message.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Specifications;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Validation;

public sealed class RenameValidationService : IRenameValidationService
{
    public Task<ValidateResult> CanRename(
        IFileNode sourceEntryNode,
        FileEntryType sourceEntryType,
        string newName,
        RenameOperationContext context)
    {
        ArgumentNullException.ThrowIfNull(sourceEntryNode);
        // Argument checks run synchronously, so a null or empty name throws before any task is
        // started rather than through the returned task.
        ArgumentException.ThrowIfNullOrEmpty(newName);
        ArgumentNullException.ThrowIfNull(context);

        return Task.Run(() =>
        {
            var result = _canRenameSpecification.Check(sourceEntryNode);
            if (result.Failed)
            {
                return ValidateResult.Deny($"Can rename specification failed '{result.Message}'.");
            }

            return ValidateResult.Allow();
        });
    }

    private readonly CanRenameSpecification _canRenameSpecification = new();
}
