using IxraRia.Configuration.Testing;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Picks the file picker: the seeded one in testing mode, the platform's picker otherwise.
/// </summary>
public static class FilePickerServiceFactory
{
    public static IFilePickerService Create(ApplicationTestingOptions? testingOptions, IMainWindowResolver mainWindowResolver)
    {
        return testingOptions?.EnableTestingMode == true
            ? new TestingFilePickerService(mainWindowResolver)
            : new FilePickerService(mainWindowResolver);
    }
}
