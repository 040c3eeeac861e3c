/*
 * Allows a directory update unless the entity carries a file policy that lacks the CanUpdate
 * permission.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications
{
    public class DirectoryCanUpdateSpecification : ISpecification<IFile>
    {
        public virtual SpecificationResult Check(IFile entity)
        {
            // Entities that expose no file policy skip this check and always pass.
            if (entity is IHasFilePolicy entityWithPolicy && entityWithPolicy.IsNotPermitted(FilePermissions.CanUpdate))
            {
                return SpecificationResult.Fail(Localization.DirectoryCanUpdateSpecification_Fail, entity.GetEntityName(), entity.Name);
            }

            return SpecificationResult.Ok();
        }
    }
}
