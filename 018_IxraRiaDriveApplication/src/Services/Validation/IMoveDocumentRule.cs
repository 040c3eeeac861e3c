/*
 * One validation rule for moving a document into a target directory.
 */
namespace IxraRia.Drive.Application.Services.Validation;

public interface IMoveDocumentRule
{
    public ValidateResult Validate(MetaDocument document, MetaDirectory targetDirectory);
}
