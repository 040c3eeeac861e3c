/*
 * Applies only the shared delete-permission rule to a document, with no further conditions.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Specifications.Base;

namespace IxraRia.Core.Domain.Specifications
{
    public class DocumentCanDeleteSpecification : ISpecification<IFile>
    {
        public virtual SpecificationResult Check(IFile entity)
        {
            // A failed result is handed back as is, keeping its message; otherwise a new Ok result
            // is returned.
            var specificationResult = new FileDeletePermissionSpecification().Check(entity);
            if (specificationResult.Failed)
            {
                return specificationResult;
            }

            return SpecificationResult.Ok();
        }
    }
}
