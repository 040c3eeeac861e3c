namespace IxraRia.Presentation.Services;

/// <summary>
/// Abstraction for opening a file in its Windows-associated default application.
/// </summary>
public interface IFilePreviewService
{
    /// <summary>
    /// Opens the file at the specified path using the system default handler.
    /// </summary>
    void Open(string filePath);
}
