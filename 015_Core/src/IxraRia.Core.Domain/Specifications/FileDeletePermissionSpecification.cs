/*
 * Returns a failure only when the file has a policy that lacks the destroy flag.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;
using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications;

/// <summary>
/// Specification that checks if permission to destroy (delete) a file is granted.
/// </summary>
public class FileDeletePermissionSpecification : ISpecification<IFile>
{
    public virtual SpecificationResult Check(IFile entity)
    {
        if (entity is IHasFilePolicy withPermissions && withPermissions.Policy != null)
        {
            // HasFlag needs every bit of CanDestroy set in Permissions.
            return withPermissions.Policy.Permissions.HasFlag(FilePermissions.CanDestroy)
                ? SpecificationResult.Ok()
                : SpecificationResult.Fail(Localization.FileCanDeleteSpecification_Fail, entity.GetEntityName(), entity.Name);
        }

        // Files with no policy, or whose type has no policy, pass.
        return SpecificationResult.Ok();
    }
}
