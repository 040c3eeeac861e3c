/*
 * Contract for one check that decides whether a directory may move into a target directory.
 */
namespace IxraRia.Drive.Application.Services.Validation;

public interface IMoveDirectoryRule
{
    ValidateResult Validate(MetaDirectory directory, MetaDirectory targetDirectory);
}
