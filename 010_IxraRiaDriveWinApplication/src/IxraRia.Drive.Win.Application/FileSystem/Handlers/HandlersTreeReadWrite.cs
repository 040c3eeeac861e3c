using IxraRia.Drive.Win.Application.FileSystem.Handlers.TreeReadWrite;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers;

/// <summary>
/// Aggregates all tree read/write handlers for Dokan method implementations.
/// Provides access to handlers for deleting documents and directories, moving documents, and listing directories.
/// </summary>
public class HandlersTreeReadWrite
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HandlersTreeReadWrite"/> class.
    /// </summary>
    /// <param name="deleteDocument">The handler for deleting documents.</param>
    /// <param name="deleteDirectory">The handler for deleting directories.</param>
    /// <param name="moveFile">The handler for moving files.</param>
    /// <param name="listDirectory">The handler for listing directory contents.</param>
    public HandlersTreeReadWrite(
        HandlerDeleteDocument deleteDocument,
        HandlerDeleteDirectory deleteDirectory,
        HandlerMoveFile moveFile,
        HandlerListDirectory listDirectory)
    {
        // The handlers are stored as passed, with no null checks. The get-only properties fix the
        // set for the life of the instance, so every holder of this aggregate shares the same
        // handler objects.
        DeleteDocument = deleteDocument;
        DeleteDirectory = deleteDirectory;
        MoveFile = moveFile;
        ListDirectory = listDirectory;
    }

    /// <summary>
    /// Gets the handler for deleting documents.
    /// </summary>
    public HandlerDeleteDocument DeleteDocument { get; }

    /// <summary>
    /// Gets the handler for deleting directories.
    /// </summary>
    public HandlerDeleteDirectory DeleteDirectory { get; }

    /// <summary>
    /// Gets the handler for moving files.
    /// </summary>
    public HandlerMoveFile MoveFile { get; }

    /// <summary>
    /// Gets the handler for listing directory contents.
    /// </summary>
    public HandlerListDirectory ListDirectory { get; }
}
