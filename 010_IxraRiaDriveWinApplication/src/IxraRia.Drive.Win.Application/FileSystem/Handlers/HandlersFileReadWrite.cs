using IxraRia.Drive.Win.Application.FileSystem.Handlers.FileReadWrite;

namespace IxraRia.Drive.Win.Application.FileSystem.Handlers;

/// <summary>
/// Aggregates all file read/write handlers for Dokan method implementations.
/// Provides access to handlers for document reading, writing, getting info, volume info, and locking.
/// </summary>
public class HandlersFileReadWrite
{
    /// <summary>
    /// Initializes a new instance of the <see cref="HandlersFileReadWrite"/> class.
    /// </summary>
    /// <param name="readDocument">The handler for reading documents.</param>
    /// <param name="writeFile">The handler for writing files.</param>
    /// <param name="getFileInfo">The handler for getting file information.</param>
    /// <param name="volumeInfo">The handler for getting volume information.</param>
    /// <param name="flush">The handler for flushing file data.</param>
    /// <param name="fileLock">The handler for locking file regions.</param>
    /// <param name="setEndOfFile">The handler for setting the end of a file.</param>
    public HandlersFileReadWrite(
        HandlerReadDocument readDocument,
        HandlerWriteFile writeFile,
        HandlerGetFileInfo getFileInfo,
        HandlerVolumeInfo volumeInfo,
        HandlerFlush flush,
        HandlerLock fileLock,
        HandlerSetEndOfFile setEndOfFile)
    {
        // The handlers are stored as passed, with no null checks. The properties are get-only, so
        // the set is fixed for the life of this aggregate, and swapping one handler means building
        // a new aggregate.
        ReadDocument = readDocument;
        WriteFile = writeFile;
        GetFileInfo = getFileInfo;
        VolumeInfo = volumeInfo;
        Flush = flush;
        // The parameter is called fileLock because lock is a C# keyword; the property keeps the
        // name Lock.
        Lock = fileLock;
        SetEndOfFile = setEndOfFile;
    }

    /// <summary>
    /// Gets the handler for reading documents.
    /// </summary>
    public HandlerReadDocument ReadDocument { get; }

    /// <summary>
    /// Gets the handler for writing files.
    /// </summary>
    public HandlerWriteFile WriteFile { get; }

    /// <summary>
    /// Gets the handler for getting file information.
    /// </summary>
    public HandlerGetFileInfo GetFileInfo { get; }

    /// <summary>
    /// Gets the handler for getting volume information.
    /// </summary>
    public HandlerVolumeInfo VolumeInfo { get; }

    /// <summary>
    /// Gets the handler for flushing file data.
    /// </summary>
    public HandlerFlush Flush { get; }

    /// <summary>
    /// Gets the handler for locking file regions.
    /// </summary>
    public HandlerLock Lock { get; }

    /// <summary>
    /// Gets the handler for setting the end of a file.
    /// </summary>
    public HandlerSetEndOfFile SetEndOfFile { get; }
}
