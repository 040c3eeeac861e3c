using System.Buffers.Binary;
using System.ComponentModel;
using System.Text;
using IxraRia.Common.Logging;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// The block map a content download saves next to its staging file. It records which blocks of the content have already
/// been received into the staging file, so a kept download can be resumed.<br/>
/// The file holds a small header, naming its format and the content it was taken from down to the exact size and block size,
/// followed by the content identity and then the bitmap at a fixed place, so a received block can be marked in place while
/// the download is still running.
/// </summary>
[Localizable(isLocalizable: false)]
public sealed class ContentBlockMapFile : IDisposable
{
    private const string MapExtension = ".blocks";
    private const ushort FormatVersion = 1;

    private const int HeaderSize = 32;

    /// <summary>
    /// The largest part of the bitmap a marking seeks to and rewrites at once.
    /// </summary>
    private const int BitmapBufferBytes = 64;

    private readonly string _mapPath;

    /// <summary>
    /// The offset of the first bitmap byte, for the content identity is a string of unknown length.
    /// </summary>
    private readonly int _bitmapOffset;

    private readonly int _blockCount;
    private readonly long _contentSize;
    private readonly int _blockSize;
    private FileStream? _file;
    private bool _isDisposed;

    private ContentBlockMapFile(FileStream file, string mapPath, int bitmapOffset, long contentSize, int blockSize)
    {
        _file = file;
        _mapPath = mapPath;
        _bitmapOffset = bitmapOffset;
        _contentSize = contentSize;
        _blockSize = blockSize;
        _blockCount = ContentBlockMap.BlockCountFor(contentSize, blockSize);
    }

    private static ReadOnlySpan<byte> Magic => [(byte)'T', (byte)'D', (byte)'B', (byte)'M'];

    private FileStream MapFile
    {
        get
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            // Reopens the map after Close, so a map can let go of its handle between uses and pick
            // it up again; after Dispose this throws instead. Other readers may open the file, but
            // no other writer.
            return _file ??= new FileStream(_mapPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
        }
    }

    /// <summary>
    /// Where the staging file's block map lives, next to it.
    /// </summary>
    public static string PathFor(string stagingPath)
    {
        return stagingPath + MapExtension;
    }

    /// <summary>
    /// Creates a fresh block map next to <paramref name="stagingPath"/>, replacing any map already there. The header names the
    /// format and the content, down to the exact size and block size, and is followed by the content identity, so a later
    /// reader can be certain these blocks are that content's and no other. No block is marked received.
    /// </summary>
    public static ContentBlockMapFile Create(string stagingPath, string contentIdentity, long contentSize, int blockSize)
    {
        ArgumentException.ThrowIfNullOrEmpty(contentIdentity);

        var identity = Encoding.UTF8.GetBytes(contentIdentity);
        var blockCount = ContentBlockMap.BlockCountFor(contentSize, blockSize);
        var bitmapOffset = HeaderSize + identity.Length;

        // FileMode.Create truncates any map already at this path, so no old bits survive.
        FileStream? file = new FileStream(PathFor(stagingPath), FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
        try
        {
            file.Write(BuildHeader(identity.Length, contentSize, blockSize, blockCount));
            file.Write(identity);

            // Pre-extend the file to its total size so marking a block is an in-place write rather than an append. The tail
            // is zeros, which reads as nothing received.
            file.SetLength(bitmapOffset + ContentBlockMap.PackedLengthFor(blockCount));
            file.Flush(flushToDisk: true);
        }
        catch
        {
            // On failure the stream is closed here. On success it passes to the returned map,
            // which owns it from then on.
            file.Dispose();
            throw;
        }

        return new ContentBlockMapFile(file, PathFor(stagingPath), bitmapOffset, contentSize, blockSize);
    }

    /// <summary>
    /// Opens the staging file's block map when a kept download was one for <paramref name="contentIdentity"/>, else <c>null</c>.
    /// The size check is a cheap negative before the map is read: a staging file that is not the content's length is not worth
    /// considering.
    /// </summary>
    public static ContentBlockMapFile? TryOpen(string stagingPath, string contentIdentity, long contentSize, int blockSize)
    {
        var mapPath = PathFor(stagingPath);
        if (!File.Exists(mapPath) || !File.Exists(stagingPath))
        {
            return null;
        }

        var stagedLength = new FileInfo(stagingPath).Length;
        if (stagedLength != contentSize)
        {
            Logger.Warn("Staged download is not the content's length, restarting the download", stagingPath, stagedLength, contentSize);
            return null;
        }

        FileStream? file = null;
        try
        {
            file = new FileStream(mapPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var map = TryReadHeader(file, mapPath, contentIdentity, contentSize, blockSize);
            if (map is null)
            {
                file.Dispose();
            }

            // A map that was found keeps the stream open, since it owns it now.
            return map;
        }
        catch (Exception ex)
        {
            file?.Dispose();
            Logger.Warn("Failed to read the staged download's block map, restarting the download", mapPath, ex);
            return null;
        }
    }

    /// <summary>
    /// Reads the bitmap: the blocks a download received through it and keeps in the staging file.
    /// </summary>
    public ContentBlockMap ReadBlockMap()
    {
        var packed = new byte[ContentBlockMap.PackedLengthFor(_blockCount)];
        MapFile.Seek(_bitmapOffset, SeekOrigin.Begin);
        MapFile.ReadExactly(packed);

        // The bitmap was read at the length this map's own shape asks for, so a null here means
        // the map disagrees with itself.
        return ContentBlockMap.TryRestore(_contentSize, _blockSize, packed)
               ?? throw new InvalidOperationException("A block map cannot be restored from its own shape.");
    }

    /// <summary>
    /// Marks the blocks <paramref name="firstBlock"/> to <paramref name="lastBlock"/>, inclusive, as received: their data is in
    /// the staging file now. Each block has its own bit, so OR-ing the bits over what is there changes nothing but those blocks.
    /// </summary>
    public void MarkReceived(int firstBlock, int lastBlock)
    {
        // A negative or reversed range throws before anything is read.
        if (firstBlock < 0 || firstBlock > lastBlock)
        {
            throw new ArgumentOutOfRangeException(nameof(firstBlock));
        }

        if (lastBlock >= _blockCount)
        {
            throw new ArgumentOutOfRangeException(nameof(lastBlock));
        }

        // Blocks 5 to 20, for example, touch bytes 0 to 2; bytes 0 and 2 also hold bits of blocks
        // outside the range.
        var firstByte = firstBlock / 8;
        var lastByte = lastBlock / 8;

        // Only the bytes the range touches are read, modified and written back, in bounded chunks rather than a rewrite of
        // the whole bitmap.
        Span<byte> bytes = stackalloc byte[BitmapBufferBytes];
        for (var position = firstByte; position <= lastByte; position += BitmapBufferBytes)
        {
            // The last chunk holds only what is left of the range. Bytes 0 to 99 take one chunk of
            // 64 and then one of 36.
            var count = Math.Min(BitmapBufferBytes, lastByte - position + 1);
            var buffer = bytes[..count];

            MapFile.Seek(_bitmapOffset + position, SeekOrigin.Begin);
            MapFile.ReadExactly(buffer);

            // Only the bits whose blocks the range reaches, for a byte at either end touches blocks on both sides of the range.
            var firstOfChunk = Math.Max(firstBlock, position * 8);
            // This is the last block whose bit lies in this chunk. The chunk at byte 64 of 36
            // bytes covers blocks 512 to 799.
            var lastOfChunk = Math.Min(lastBlock, ((position + buffer.Length) * 8) - 1);
            for (var block = firstOfChunk; block <= lastOfChunk; block++)
            {
                // Block b is bit b % 8 of byte b / 8, lowest bit first. Block 10, for example,
                // sets 0x04 in byte 1.
                buffer[(block / 8) - position] |= (byte)(1 << (block % 8));
            }

            MapFile.Seek(_bitmapOffset + position, SeekOrigin.Begin);
            MapFile.Write(buffer);
        }

        // Flushes once, after every chunk is written, so that when this returns the marks are on
        // disk.
        MapFile.Flush(flushToDisk: true);
    }

    public void Close()
    {
        _file?.Dispose();
        _file = null;
    }

    /// <summary>
    /// Close only drops the handle, and the next use reopens it. Dispose also blocks any further
    /// use.
    /// </summary>
    public void Dispose()
    {
        Close();
        _isDisposed = true;
    }

    private static byte[] BuildHeader(int identityLength, long contentSize, int blockSize, int blockCount)
    {
        var header = new byte[HeaderSize];
        var span = header.AsSpan();
        Magic.CopyTo(span[..4]);
        BinaryPrimitives.WriteUInt16LittleEndian(span[4..6], FormatVersion);
        // Readers take the identity's start from this field, not from their own HeaderSize.
        BinaryPrimitives.WriteUInt16LittleEndian(span[6..8], HeaderSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..12], blockSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[12..16], blockCount);
        BinaryPrimitives.WriteInt64LittleEndian(span[16..24], contentSize);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..28], identityLength);
        // Bytes 28 to 31 stay zero.
        return header;
    }

    /// <summary>
    /// Reads the header and checks it to be a block map of the same content, same size and same block size. Any mismatch
    /// answers <c>null</c> rather than an exception.
    /// </summary>
    private static ContentBlockMapFile? TryReadHeader(FileStream file, string mapPath, string contentIdentity, long contentSize, int blockSize)
    {
        if (file.Length < HeaderSize)
        {
            return null;
        }

        var header = new byte[HeaderSize];
        file.ReadExactly(header);
        var span = header.AsSpan();

        if (!span[..4].SequenceEqual(Magic))
        {
            Logger.Trace("Staged download's block map is not a block map", mapPath);
            return null;
        }

        var version = BinaryPrimitives.ReadUInt16LittleEndian(span[4..6]);
        if (version != FormatVersion)
        {
            Logger.Trace("Staged download's block map is of another format version", mapPath, version, FormatVersion);
            return null;
        }

        // The count comes from the caller's size and block size, so a header made for another
        // block layout does not match.
        var blockCount = ContentBlockMap.BlockCountFor(contentSize, blockSize);

        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(span[6..8]);
        var identityLength = BinaryPrimitives.ReadInt32LittleEndian(span[24..28]);
        // A negative identity length is refused before it can size an array or move the bitmap
        // offset.
        if (headerLength < HeaderSize
            || identityLength < 0
            || BinaryPrimitives.ReadInt32LittleEndian(span[8..12]) != blockSize
            || BinaryPrimitives.ReadInt32LittleEndian(span[12..16]) != blockCount
            || BinaryPrimitives.ReadInt64LittleEndian(span[16..24]) != contentSize)
        {
            return null;
        }

        // The identity is read from the header length stored in the file, not from HeaderSize, so
        // a longer header is still found. A header of 32 bytes and an identity of 10 bytes put the
        // bitmap at byte 42.
        var bitmapOffset = headerLength + identityLength;
        // The exact length also proves that the identity bytes read below lie inside the file.
        if (file.Length != bitmapOffset + ContentBlockMap.PackedLengthFor(blockCount))
        {
            return null;
        }

        var identity = new byte[identityLength];
        file.Seek(headerLength, SeekOrigin.Begin);
        file.ReadExactly(identity);
        if (Encoding.UTF8.GetString(identity) != contentIdentity)
        {
            return null;
        }

        return new ContentBlockMapFile(file, mapPath, bitmapOffset, contentSize, blockSize);
    }

    private static readonly ILogger Logger = LogManager.GetLogger(LoggerHelper.GetCallerFilePath());
}
