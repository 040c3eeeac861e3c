/*
 * Stops documents from being placed in account-root or root directories. Any other kind, or an
 * entity that exposes no directory kind, passes with an Ok result.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications
{
    public class DirectoryCanContainDocumentsSpecification : ISpecification<IFile>
    {
        public virtual SpecificationResult Check(IFile directory)
        {
            if (directory is IHasDirectoryKind { Kind: DirectoryKind.AccountRoot or DirectoryKind.Root })
            {
                return SpecificationResult.Fail(Localization.DocumentCanCreateInDirectorySpecification_Fail, directory.GetEntityName(), directory.Name);
            }

            return SpecificationResult.Ok();
        }
    }
}
