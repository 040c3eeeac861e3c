/*
 * Decides whether a file or directory may be renamed, returning a failed result with a localized
 * message or an Ok result. Account-root directories are refused first, so their message wins even
 * when update permission is also missing. Entities without a file policy skip the permission step.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications
{
    public class CanRenameSpecification : ISpecification<IFile>
    {
        public virtual SpecificationResult Check(IFile entity)
        {
            string entityName = entity.GetEntityName();
            string entityNameValue = entity.Name;

            // Only entities that expose a directory kind can hit this branch; plain files fall
            // through to the policy check.
            if (entity is IHasDirectoryKind { Kind: DirectoryKind.AccountRoot })
            {
                return SpecificationResult.Fail(Localization.DirectoryCanRenameSpecification_Fail_DirectoryIsAccountRoot, entityName, entityNameValue);
            }

            // Renaming is gated by the CanUpdate permission. The pattern match means an entity
            // with no file policy is not checked here and passes.
            if (entity is IHasFilePolicy entityWithPolicy && entityWithPolicy.IsNotPermitted(FilePermissions.CanUpdate))
            {
                return SpecificationResult.Fail(Localization.DirectoryCanRenameSpecification_Fail, entityName, entityNameValue);
            }

            return SpecificationResult.Ok();
        }
    }
}
