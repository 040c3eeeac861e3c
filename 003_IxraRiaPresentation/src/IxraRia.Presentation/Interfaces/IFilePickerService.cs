using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace IxraRia.Presentation.Interfaces;

/// <summary>
/// Single abstraction over file-picker access.
/// </summary>
public interface IFilePickerService
{
    /// <summary>
    /// Open the platform's file picker. The optional <paramref name="parentWindow"/> is the window the picker belongs to.
    /// </summary>
    Task<IReadOnlyList<IStorageFile>> OpenFilePickerAsync(FilePickerOpenOptions options, Window? parentWindow = null);
}
