using System.ComponentModel;

namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// The byte ranges of a staging file that the editor itself wrote, kept as a sorted list of
/// disjoint, non-adjacent intervals. Everything outside them is a byte the edit never changed, so
/// the sealing pass reconstructs that range from the version the editor was opened at instead of
/// reading it out of the staging file.
/// </summary>
/// <remarks>
/// Not thread-safe.
/// </remarks>
[Localizable(false)]
public sealed class WrittenRangeMap
{
    private readonly List<ByteRange> _ranges = [];

    public WrittenRangeMap()
    {
    }

    /// <summary>True if nothing has been written: the editor opened the file and changed nothing.</summary>
    public bool IsEmpty => _ranges.Count == 0;

    /// <summary>The written ranges in offset order.</summary>
    public IReadOnlyList<ByteRange> Ranges => _ranges;

    /// <summary>
    /// Rebuilds a map from previously recorded ranges.
    /// </summary>
    public static WrittenRangeMap From(IReadOnlyList<ByteRange> ranges)
    {
        ArgumentNullException.ThrowIfNull(ranges);

        var map = new WrittenRangeMap();
        foreach (var range in ranges)
            map.Add(range.Offset, range.Length);
        return map;
    }

    /// <summary>
    /// Records that a range was written, coalescing it with anything it overlaps or touches. A zero
    /// length write is accepted and recorded nowhere.
    /// </summary>
    public void Add(long offset, long length)
    {
        ValidateRange(offset, length);
        if (length == 0) return;

        var added = new ByteRange(offset, length);
        // Using >= lets a range that ends exactly where the new one starts count as touching, so
        // [0,10) plus [10,15) becomes [0,15).
        var firstTouched = _ranges.FindIndex(range => range.End >= added.Offset);

        // Every existing range ends before the new one starts, so appending keeps offset order.
        if (firstTouched < 0)
        {
            _ranges.Add(added);
            return;
        }

        // Ranges the new one neither overlaps nor touches keep their own entry.
        if (_ranges[firstTouched].Offset > added.End)
        {
            // Inserting at this index keeps the list sorted.
            _ranges.Insert(firstTouched, added);
            return;
        }

        var lastTouched = firstTouched;
        // The first touched range may start before the new one, so the merged start takes the
        // smaller offset.
        var offsetStart = Math.Min(_ranges[firstTouched].Offset, added.Offset);
        var offsetEnd = added.End;
        // Using <= also absorbs a range that starts exactly at the new end, keeping entries
        // non-adjacent. With [0,5) and [8,12), adding (4,4) gives [0,12).
        while (lastTouched < _ranges.Count && _ranges[lastTouched].Offset <= added.End)
        {
            offsetEnd = Math.Max(offsetEnd, _ranges[lastTouched].End);
            lastTouched++;
        }

        // All touched entries are replaced by the one merged range at the same index, so sorting
        // holds without a re-sort.
        _ranges.RemoveRange(firstTouched, lastTouched - firstTouched);
        _ranges.Insert(firstTouched, new ByteRange(offsetStart, offsetEnd - offsetStart));
    }

    /// <summary>True if every byte of the range was written by the editor.</summary>
    public bool Covers(long offset, long length)
    {
        ValidateRange(offset, length);
        if (length == 0) return true;

        // Touching ranges are always coalesced, so a fully written span must lie inside a single
        // entry.
        return _ranges.Any(range => range.Offset <= offset && range.End >= offset + length);
    }

    /// <summary>
    /// The parts of the range the editor did write, in offset order.
    /// </summary>
    public IEnumerable<ByteRange> Intersect(long offset, long length)
    {
        ValidateRange(offset, length);
        if (length == 0) yield break;

        var end = offset + length;
        foreach (var range in _ranges)
        {
            if (range.End <= offset) continue;
            // The list is sorted, so nothing after this range can reach the window.
            if (range.Offset >= end) yield break;

            var clippedOffset = Math.Max(range.Offset, offset);
            var clippedEnd = Math.Min(range.End, end);
            yield return new ByteRange(clippedOffset, clippedEnd - clippedOffset);
        }
    }

    /// <summary>
    /// The parts of the range the editor did not write, in offset order: the bytes that must be
    /// reconstructed from the base version.
    /// </summary>
    public IEnumerable<ByteRange> Complement(long offset, long length)
    {
        ValidateRange(offset, length);

        var position = offset;
        var end = offset + length;

        // The written parts come back clipped and in order, so each gap runs from the current
        // position to the next written part. For a window [0,100) with [10,20) and [50,60)
        // written, this gives [0,10), [20,50) and [60,100).
        foreach (var written in Intersect(offset, length))
        {
            if (written.Offset > position)
                yield return new ByteRange(position, written.Offset - position);
            position = written.End;
        }

        // A zero-length window yields nothing here, because the position already equals the end.
        if (position < end)
            yield return new ByteRange(position, end - position);
    }

    /// <summary>
    /// Drops (or clips) everything at or past <paramref name="newSize"/>. Called when the staging
    /// file is truncated, so bytes cut off stop being recorded as written.
    /// </summary>
    public void Truncate(long newSize)
    {
        if (newSize < 0) throw new ArgumentOutOfRangeException(nameof(newSize));

        // Ranges are sorted and disjoint, so after this only the last can straddle the new size.
        _ranges.RemoveAll(range => range.Offset >= newSize);
        if (_ranges.Count > 0 && _ranges[^1].End > newSize)
        {
            var last = _ranges[^1];
            _ranges[^1] = new ByteRange(last.Offset, newSize - last.Offset);
        }
    }

    private static void ValidateRange(long offset, long length)
    {
        if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
        if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
    }
}
