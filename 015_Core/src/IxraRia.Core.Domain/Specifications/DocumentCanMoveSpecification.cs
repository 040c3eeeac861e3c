/*
 * Decides whether a document may be moved by layering document checks over the general file-move
 * rules. The IFile check runs the file rules first, then blocks signed documents and documents
 * with a signature request. The Document overload adds approval, payment and seal states on top.
 * Every failure uses the same localized message with the entity name and file name.
 */
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.Extensions;
using IxraRia.Core.Domain.Specifications.Base;

namespace IxraRia.Core.Domain.Specifications;

public class DocumentCanMoveSpecification : ISpecification<IFile>
{
    /// <summary>
    /// Callers holding only an IFile or the ISpecification&lt;IFile&gt; interface reach this method
    /// and never the Document overload's extra checks.
    /// </summary>
    public virtual SpecificationResult Check(IFile entity)
    {
        var baseCheck = new FileCanMoveSpecification().Check(entity);

        if (baseCheck.Failed)
        {
            return baseCheck;
        }

        if (entity is IDocumentESign eSign && (eSign.IsSigned || eSign.HasSignatureRequest))
        {
            return SpecificationResult.Fail(Localization.FileCanMoveSpecification_Fail, entity.GetEntityName(), entity.Name);
        }

        return SpecificationResult.Ok();
    }

    public SpecificationResult Check(Document document)
    {
        // The cast selects the IFile overload; without it the call would bind to this method and
        // recurse forever.
        var documentCheck = Check((IFile)document);

        if (documentCheck.Failed)
        {
            return documentCheck;
        }

        if (document.IsSigned || document.IsPendingApproval || document.IsPendingPayment || document.IsSealed || document.HasSignatureRequest)
        {
            return SpecificationResult.Fail(Localization.FileCanMoveSpecification_Fail, document.GetEntityName(), document.Name);
        }

        return SpecificationResult.Ok();
    }
}
