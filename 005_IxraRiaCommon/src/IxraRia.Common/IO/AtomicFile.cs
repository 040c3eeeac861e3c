using IxraRia.Common.Logging;

namespace IxraRia.Common.IO;

/// <summary>
/// Atomically writes a whole file to disk, optionally preserving the previously saved file as a
/// backup, so that a saved change is never lost by a later incomplete write.
/// </summary>
/// <remarks>
/// The new content is written to a sibling <c>.new</c> file and flushed to the disk first and
/// only then promoted over the target with a single replace, so the target only ever holds the
/// previous content, or the new content in full — never a partially written one. A crash during
/// the write therefore leaves the previous file intact.
/// </remarks>
public static class AtomicFile
{
    /// <summary>The suffix of the file a write is staged in, before it is promoted.</summary>
    private const string TempSuffix = ".new";

    private static readonly ILogger Logger = LogManager.GetLogger();

    /// <summary>Writes the bytes to the path, atomically replacing whatever is there.</summary>
    /// <param name="path">The file to write.</param>
    /// <param name="bytes">The content to write.</param>
    /// <param name="backupPath">The file to keep the previous content in, or <see langword="null"/> for no backup.</param>
    public static void WriteAllBytes(string path, byte[] bytes, string? backupPath = null)
    {
        Write(path, stream => stream.Write(bytes), backupPath);
    }

    /// <summary>
    /// Atomically writes the content the <paramref name="write"/> delegate produces at the path, which
    /// thereby only ever holds its previous content or the new content in full.
    /// </summary>
    /// <param name="path">The file to write.</param>
    /// <param name="write">Produces the content, writing it in full to the stream it is given.</param>
    /// <param name="backupPath">The file to keep the previous content in, or <see langword="null"/> for no backup.</param>
    public static void Write(string path, Action<Stream> write, string? backupPath = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);

        // The staging name comes from the target alone, so every write to one path stages in the
        // same file. Because OpenTemp opens it with FileShare.None, a second concurrent write
        // fails to open it rather than interleave its bytes.
        var tempPath = path + TempSuffix;

        FileStream? stream = null;

        try
        {
            stream = OpenTemp(tempPath);
            write(stream);

            // The bytes must be on the disk before the rename makes them the target's. Otherwise a
            // crash right after promotion could leave the target naming content that never reached
            // the disk.
            FlushToDisk(stream);
            // The handle is closed before promotion because the move or replace cannot take a file
            // still held open without sharing.
            stream.Dispose();
        }
        catch
        {
            // Close before deleting, since the open handle would keep the leftover from being
            // deleted.
            DisposeAfterFailure(stream, tempPath);
            TryDelete(tempPath);
            throw;
        }

        // A failed promotion must not leave the staging file behind: it is full-sized, and the next
        // write reuses the same name.
        PromoteOrCleanUp(tempPath, path, backupPath);
    }

    /// <summary>Reads the whole of the file, opened with a sharing that lets a concurrent save write, move or replace it meanwhile.</summary>
    public static byte[] ReadAllBytesSharingReplace(string path)
    {
        // FileShare.Delete lets a concurrent File.Replace go through while the read is still open.
        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using var buffer = new MemoryStream();

        stream.CopyTo(buffer);

        return buffer.ToArray();
    }

    /// <summary>Opens the staging file for writing, discarding any content left by an earlier attempt.</summary>
    private static FileStream OpenTemp(string tempPath)
    {
        // FileMode.Create truncates a leftover from an earlier failed attempt instead of appending
        // to it.
        return new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None);
    }

    /// <summary>Pushes the staged content through to the disk, ahead of it taking over the target.</summary>
    private static void FlushToDisk(FileStream stream)
    {
        stream.Flush(flushToDisk: true);
    }

    /// <summary>Promotes the staged content over the target, leaving nothing behind where the promotion did not take.</summary>
    private static void PromoteOrCleanUp(string tempPath, string path, string? backupPath)
    {
        try
        {
            Promote(tempPath, path, backupPath);
        }
        catch
        {
            TryDelete(tempPath);
            throw;
        }
    }

    /// <summary>Closes the staging file once a write has failed, since an open handle would keep the leftover from being deleted.</summary>
    /// <remarks>
    /// This runs while the write's exception is already in flight, so a failure to close is only
    /// logged: the caller sees the write's failure, which is the one it acted on.
    /// </remarks>
    private static void DisposeAfterFailure(FileStream? stream, string tempPath)
    {
        try
        {
            stream?.Dispose();
        }
        catch (Exception exception)
        {
            Logger.Debug("Could not close the temporary file", tempPath, exception);
        }
    }

    /// <summary>Deletes the file, treating any failure as a leftover rather than a loss.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Logger.Debug("Could not delete the file", path, exception);
        }
    }

    /// <summary>Promotes the staged content over the target, keeping the backup when the target already existed.</summary>
    private static void Promote(string tempPath, string path, string? backupPath)
    {
        // File.Replace needs an existing target, so a first write moves the staged file instead.
        // If the target appears between the check and the move, the move throws and
        // PromoteOrCleanUp removes the staged file.
        if (!File.Exists(path))
        {
            File.Move(tempPath, path);

            if (backupPath is not null)
            {
                // With no previous content, a backup left from an earlier file would otherwise
                // pass for the previous content of this one.
                TryDelete(backupPath);
            }

            return;
        }

        // ignoreMetadataErrors lets the replace go through when the target's attributes or ACLs
        // cannot be carried over. A null backupPath keeps no backup.
        File.Replace(tempPath, path, backupPath, ignoreMetadataErrors: true);
    }
}
