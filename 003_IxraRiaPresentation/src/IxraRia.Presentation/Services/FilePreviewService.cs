using System.Diagnostics;

namespace IxraRia.Presentation.Services;

/// <summary>
/// Opens a file in the application the system associates with it.
/// </summary>
public sealed class FilePreviewService : IFilePreviewService
{
    public void Open(string filePath)
    {
        Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });
    }
}
