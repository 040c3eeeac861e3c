/*
 * Rule set checking whether a directory or a document may move into a target directory.
 */
namespace IxraRia.Drive.Application.Services.Validation;

public interface IMoveValidationRuleSet
{
    ValidateResult ValidateMoveDirectory(MetaDirectory directory, MetaDirectory targetDirectory);
    ValidateResult ValidateMoveDocument(MetaDocument document, MetaDirectory targetDirectory);
}
