using Avalonia.Controls;
using Avalonia.Platform.Storage;
using IxraRia.Common.Logging;
using IxraRia.Configuration;
using IxraRia.Presentation.Interfaces;

namespace IxraRia.Presentation.Services;

/// <summary>
/// A seeded <see cref="IFilePickerService"/> for the testing environment.
///
/// This implementation opens no dialog; it returns the pre-selected test files listed in the
/// selection file (<see cref="SentinelRelativePath"/>) under the app-data folder, or none when
/// that file is absent.
/// </summary>
public sealed class TestingFilePickerService(IMainWindowResolver mainWindowResolver) : IFilePickerService
{
    /// <summary>
    /// Where, relative to the app-data folder (the testing sandbox), the pre-selected test files are
    /// recorded, one path per line.
    /// </summary>
    public const string SentinelRelativePath = "testing/file-picker-selection.txt";

    /// <summary>
    /// Shared by every call; holds no per-call state.
    /// </summary>
    private readonly ILogger _logger = LogManager.GetLogger();

    /// <summary>The pre-selected test files that exist, or none when the selection file is missing.</summary>
    public static IReadOnlyList<string> ReadSelectionPaths(string profileDir)
    {
        string root = Path.GetFullPath(profileDir);
        string selectionFile = Path.GetFullPath(Path.Combine(root, SentinelRelativePath));

        // Refuse anything that escapes the testing sandbox.
        if (!selectionFile.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
            !File.Exists(selectionFile))
        {
            return [];
        }

        return File.ReadAllLines(selectionFile)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0 && File.Exists(line))
            .ToList();
    }

    /// <summary>
    /// Returns an empty list rather than throwing when no window or storage provider is available
    /// or nothing is seeded.
    /// </summary>
    public async Task<IReadOnlyList<IStorageFile>> OpenFilePickerAsync(FilePickerOpenOptions options, Window? parentWindow = null)
    {
        // An explicit parent window takes precedence over the resolved main window.
        Window? window = parentWindow ?? mainWindowResolver.Resolve();

        if (window?.StorageProvider is not { } provider)
        {
            _logger.Warn("TestingFilePickerService: no StorageProvider available");
            return [];
        }

        IReadOnlyList<string> seededPaths = ReadSelectionPaths(ApplicationInfo.IxraRiaData.AppDataDir);
        if (!options.AllowMultiple)
        {
            // With a single-selection picker, only the first listed file is returned, as a real
            // dialog would allow one pick.
            seededPaths = seededPaths.Take(1).ToList();
        }

        var files = new List<IStorageFile>();
        foreach (string path in seededPaths)
        {
            IStorageFile? file = await provider.TryGetFileFromPathAsync(new Uri(path));
            // Paths the storage provider cannot open are skipped, so the result may hold fewer
            // files than were listed.
            if (file is not null)
            {
                files.Add(file);
            }
        }

        _logger.Info("TestingFilePickerService returning seeded files", files.Count);
        return files;
    }
}
