using System.ComponentModel;

namespace IxraRia.Drive.Application.Services.Sync.Income.Hydration;

/// <summary>
/// Tracks which fixed-size blocks of one local cache file have been fetched from the Drive cloud.
///
/// <para>
/// Blocks are written at their absolute offsets in the local file, so the file's length tells
/// you nothing about which blocks — including the final partial block — actually arrived. This
/// map is that distinction.
/// </para>
///
/// <para>
/// The map is sparse and held in memory; it can be packed and restored with
/// <see cref="TryRestore"/>. It takes no locks.
/// </para>
/// </summary>
[Localizable(false)]
public sealed class ContentBlockMap
{
    private readonly byte[] _received;
    private int _receivedCount;

    public ContentBlockMap(long contentSize, int blockSize)
    {
        if (contentSize < 0) throw new ArgumentOutOfRangeException(nameof(contentSize));
        if (blockSize <= 0) throw new ArgumentOutOfRangeException(nameof(blockSize));

        ContentSize = contentSize;
        BlockSize = blockSize;
        BlockCount = BlockCountFor(contentSize, blockSize);
        // One bit per block, so 10 blocks need 2 bytes; every bit starts clear, meaning nothing
        // has been fetched yet.
        _received = new byte[PackedLengthFor(BlockCount)];
    }

    private ContentBlockMap(long contentSize, int blockSize, int blockCount, byte[] received, int receivedCount)
    {
        ContentSize = contentSize;
        BlockSize = blockSize;
        BlockCount = blockCount;
        _received = received;
        _receivedCount = receivedCount;
    }

    /// <summary>The full content length these blocks describe — the exclusive upper bound.</summary>
    public long ContentSize { get; }

    /// <summary>Bytes per block; the final block may be shorter.</summary>
    public int BlockSize { get; }

    /// <summary>The number of blocks needed to cover ContentSize.</summary>
    public int BlockCount { get; }

    /// <summary>How many blocks have been marked received so far.</summary>
    public int ReceivedCount => _receivedCount;

    /// <summary>True when every block has been received.</summary>
    public bool IsComplete => _receivedCount == BlockCount;

    /// <summary>The first block of the file.</summary>
    public int FirstBlockIndex => 0;

    /// <summary>The final block — the one whose absence makes a file's coverage partial.</summary>
    public int LastBlockIndex => BlockCount - 1;

    /// <summary>
    /// Ceiling division: content of 10 bytes in 4-byte blocks gives 3 blocks, the last holding 2
    /// bytes; empty content gives 0 blocks.
    /// </summary>
    public static int BlockCountFor(long contentSize, int blockSize) => (int)((contentSize + blockSize - 1) / blockSize);

    /// <summary>
    /// Rounds up to whole bytes: 9 blocks need 2 bytes, and the 7 unused high bits of the last byte
    /// stay clear.
    /// </summary>
    public static int PackedLengthFor(int blockCount) => (blockCount + 7) / 8;

    /// <summary>
    /// Restores a map from its packed form, or null when the form does not match the geometry it is
    /// being restored for — the caller treats null as "no blocks known" and simply refetches.
    /// </summary>
    public static ContentBlockMap? TryRestore(long contentSize, int blockSize, byte[] packedBits)
    {
        ArgumentNullException.ThrowIfNull(packedBits);

        if (contentSize < 0 || blockSize <= 0) return null;

        var blockCount = BlockCountFor(contentSize, blockSize);
        if (packedBits.Length != PackedLengthFor(blockCount)) return null;

        // The map keeps the passed array itself, so later MarkReceived calls write into the
        // caller's buffer.
        return new ContentBlockMap(contentSize, blockSize, blockCount, packedBits, CountReceived(packedBits, blockCount));
    }

    /// <summary>
    /// Block n lives in bit (n % 8) of byte (n / 8), lowest bit first; TryRestore relies on this
    /// same layout.
    /// </summary>
    public bool IsReceived(int blockIndex) => (_received[blockIndex / 8] & (1 << (blockIndex % 8))) != 0;

    public void MarkReceived(int blockIndex)
    {
        // Marking a block twice must not count it twice, or IsComplete would turn true before
        // every block arrived.
        if (IsReceived(blockIndex)) return;

        _received[blockIndex / 8] |= (byte)(1 << (blockIndex % 8));
        _receivedCount++;
    }

    public int BlockIndexAt(long offset)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));

        return (int)(offset / BlockSize);
    }

    /// <summary>True when the whole requested range lies inside blocks that have been received.</summary>
    public bool Covers(long offset, long length)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));

        // An empty span (first > last) skips the loop, so zero-length and past-the-end ranges
        // count as covered.
        var (first, last) = BlockSpan(offset, length);

        for (var index = first; index <= last; index++)
        {
            if (IsReceived(index) == false) return false;
        }

        return true;
    }

    /// <summary>
    /// The inclusive range of block indexes a ranged read must fetch, or an empty range
    /// (first &gt; last) when nothing needs to be fetched: a zero-length request, an offset at or
    /// beyond the end of the content, or content that is empty altogether.
    /// </summary>
    public (int First, int Last) BlockSpan(long offset, long length)
    {
        if (offset >= ContentSize || length == 0 || BlockCount == 0)
            return (0, -1);

        // The end is clamped to the last content byte. With ContentSize 10 and BlockSize 4, offset
        // 6 and length 100 give end 9 and blocks 1..2. An offset plus length beyond long throws
        // OverflowException.
        var end = Math.Min(checked(offset + length) - 1, ContentSize - 1);
        return (BlockIndexAt(offset), BlockIndexAt(end));
    }

    private static int CountReceived(byte[] packedBits, int blockCount)
    {
        var fullBytes = blockCount / 8;
        var count = 0;

        for (var index = 0; index < fullBytes; index++)
        {
            count += System.Numerics.BitOperations.PopCount(packedBits[index]);
        }

        // Bits of the trailing partial byte are checked one by one so padding bits past blockCount
        // are never counted. For 10 blocks, byte 0 is pop-counted, then only bits 8 and 9.
        for (var index = fullBytes * 8; index < blockCount; index++)
        {
            if ((packedBits[index / 8] & (1 << (index % 8))) != 0) count++;
        }

        return count;
    }
}
