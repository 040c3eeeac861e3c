using System.ComponentModel;
using System.IO;

namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// Fills, in a staging file, every range the editor did not write from the version the editor was
/// opened at.
/// </summary>
[Localizable(false)]
public static class StagedDiffBackfill
{
    private const int CopyBufferSize = 64 * 1024;

    /// <summary>
    /// Copies from the base version every part of the staging file that the editor did not write.
    /// Ranges past the end of the base are not copied: the staging file may be longer.
    /// </summary>
    /// <param name="staging">The staging file, opened for reading and writing positioned anywhere.</param>
    /// <param name="baseContent">The base version's content, opened for reading.</param>
    /// <param name="writtenRanges">The ranges the editor wrote; they are never overwritten.</param>
    public static void Fill(Stream staging, Stream baseContent, WrittenRangeMap writtenRanges)
    {
        ArgumentNullException.ThrowIfNull(staging);
        ArgumentNullException.ThrowIfNull(baseContent);
        ArgumentNullException.ThrowIfNull(writtenRanges);

        var buffer = new byte[CopyBufferSize];
        // The complement covers only the gaps between written ranges, in offset order, so bytes
        // the editor wrote are never read from the base or overwritten.
        foreach (var range in writtenRanges.Complement(0, staging.Length))
        {
            CopyRange(baseContent, staging, range, buffer);
        }
    }

    private static void CopyRange(Stream source, Stream destination, ByteRange range, byte[] buffer)
    {
        // Clipped to the base's end. A gap at 100 of length 50 over a 120-byte base copies 20
        // bytes. Staging bytes past the base stay as they are.
        var length = Math.Min(range.Length, source.Length - range.Offset);
        // The gap lies wholly past the end of the base.
        if (length <= 0) return;

        source.Seek(range.Offset, SeekOrigin.Begin);
        destination.Seek(range.Offset, SeekOrigin.Begin);

        while (length > 0)
        {
            // A chunk is at most 64 KiB, so the cast to int cannot overflow.
            var chunk = (int)Math.Min(length, buffer.Length);
            source.ReadExactly(buffer, 0, chunk);
            destination.Write(buffer, 0, chunk);
            length -= chunk;
        }
    }
}
