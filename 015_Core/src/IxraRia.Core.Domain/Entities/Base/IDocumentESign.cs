/*
 * Exposes a document's optional signature request and read-only flags about its signing state.
 */
namespace IxraRia.Core.Domain.Entities.Base;

public interface IDocumentESign
{
	SignatureRequest? SignatureRequest { get; set; }
	bool HasSignatureRequest { get; }
	bool HasInitiatedSignatureRequest { get; }
	bool IsSigned { get; }
}
