/*
 * Blocks moving special directories and any file whose policy denies CanMove. It is the base check
 * reused by the document move specification. Every failure returns the same localized message with
 * the entity name and the file's name.
 */
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;

using IxraRia.Core.Domain.ValueObjects;

namespace IxraRia.Core.Domain.Specifications;

public class FileCanMoveSpecification : ISpecification<IFile>
{
    public virtual SpecificationResult Check(IFile entity)
    {
        var entityName = entity.GetEntityName();
        var name = entity.Name;

        // Blokowanie ruchu dla katalogów specjalnych
        if (entity is IHasDirectoryKind kindOfDir)
        {
            // ClientDefault and AccountRoot fail. Any other kind falls through to the policy
            // check.
            switch (kindOfDir.Kind)
            {
                case DirectoryKind.ClientDefault:
                    return SpecificationResult.Fail(Localization.FileCanMoveSpecification_Fail, entityName, name);
                case DirectoryKind.AccountRoot:
                    return SpecificationResult.Fail(Localization.FileCanMoveSpecification_Fail, entityName, name);
            }
        }

        // A file with no policy is not blocked here, because IsNotPermitted returns false for a
        // null policy.
        if (entity is IHasFilePolicy hasPolicies && hasPolicies.IsNotPermitted(FilePermissions.CanMove))
        {
            return SpecificationResult.Fail(Localization.FileCanMoveSpecification_Fail, entityName, name);
        }

        return SpecificationResult.Ok();
    }
}
