/*
 * Contract for one check that decides whether a document may move into a target directory.
 */
namespace IxraRia.Drive.Application.Services.Validation;

public interface IMoveDocumentRule
{
    ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory);
}
