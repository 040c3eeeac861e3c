/*
 * Decides whether a directory may be deleted by first running the shared delete-permission check
 * and then refusing account-root and root directories.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications
{
    public class DirectoryCanDeleteSpecification : ISpecification<IFile>
    {
        public virtual SpecificationResult Check(IFile entity)
        {
            // A permission failure is returned unchanged, so the root-kind message below only
            // appears when permission is granted.
            var specificationResult = new FileDeletePermissionSpecification().Check(entity);
            if (specificationResult.Failed)
            {
                return specificationResult;
            }

            if (entity is IHasDirectoryKind { Kind: DirectoryKind.AccountRoot or DirectoryKind.Root })
            {
                return SpecificationResult.Fail(Localization.FileCanDeleteSpecification_Fail, entity.GetEntityName(), entity.Name);
            }

            return SpecificationResult.Ok();
        }
    }
}
