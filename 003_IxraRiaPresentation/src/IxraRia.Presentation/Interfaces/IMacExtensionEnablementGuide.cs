/*
 * Opens a guide asynchronously; the contract takes no parameters and returns no result.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IMacExtensionEnablementGuide
{
    Task OpenAsync();
}
