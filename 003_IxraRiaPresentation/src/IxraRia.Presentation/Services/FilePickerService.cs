using Avalonia.Controls;
using Avalonia.Platform.Storage;
using IxraRia.Common.Logging;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Opens the platform's file picker through the storage provider of the window it belongs to.
/// </summary>
public sealed class FilePickerService(IMainWindowResolver mainWindowResolver) : IFilePickerService
{
    private readonly ILogger _logger = LogManager.GetLogger();

    public async Task<IReadOnlyList<IStorageFile>> OpenFilePickerAsync(FilePickerOpenOptions options, Window? parentWindow = null)
    {
        Window? window = parentWindow ?? mainWindowResolver.Resolve();

        if (window?.StorageProvider is not { CanOpen: true } provider)
        {
            _logger.Warn("FilePickerService: no storage provider can open files");
            return [];
        }

        return await provider.OpenFilePickerAsync(options);
    }
}
