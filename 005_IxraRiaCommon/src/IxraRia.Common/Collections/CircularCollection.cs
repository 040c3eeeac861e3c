/*
 * Holds up to a fixed number of items in the order they were added. After the cap is reached, each
 * Add overwrites the oldest item. The backing array starts with at most four slots and doubles up
 * to the cap. Items are addressed by a logical index from 0 to Count-1, which maps to an array
 * slot by offsetting from _headIndex modulo the array length. As a result, enumeration, Contains,
 * CopyTo and Remove all see the items oldest first. Remove shifts the later items back by one
 * slot.
 */
using System.Collections;

namespace IxraRia.Common.Collections;

/// <summary>
/// A fixed-capacity ring buffer that implements <see cref="ICollection{T}"/>.
/// When full, <see cref="Add"/> overwrites the oldest element.
/// <see cref="Remove"/> removes the first equal element and compacts items in O(n).
/// </summary>
public class CircularCollection<T> : ICollection<T>
{
    private const int DefaultCapacity = 4;

    private readonly int _maxCapacity;
    private T[] _buffer;
    private int _headIndex; // index of the oldest item (0..Count-1)

    public CircularCollection(int maxCapacity)
    {
        if (maxCapacity <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxCapacity));

        _maxCapacity = maxCapacity;
        // A cap of 3 gives 3 slots, and a cap of 100 gives 4 slots that grow on demand.
        _buffer = new T[Math.Min(DefaultCapacity, maxCapacity)];
    }

    public int Count { get; private set; }

    public bool IsReadOnly => false;

    public IEnumerator<T> GetEnumerator()
    {
        for (int logicalIndex = 0; logicalIndex < Count; logicalIndex++)
        {
            yield return _buffer[GetPhysicalIndex(logicalIndex)];
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Add(T item)
    {
        // At the cap, the array length equals the cap and every slot is used, so the new item
        // takes the oldest item's slot and Count stays unchanged.
        if (Count == _maxCapacity)
        {
            OverwriteOldest(item);
            return;
        }

        EnsureCapacityForOneMoreItem();

        // The tail is the slot just after the newest item; for example, with head 0, Count 3 and
        // length 4 it is slot 3.
        int tailIndex = GetTailIndex();
        _buffer[tailIndex] = item;
        Count++;
    }

    public void Clear()
    {
        // Clearing the whole array drops references to old items, including slots that were
        // wrapped over.
        Array.Clear(_buffer);
        Count = 0;
        _headIndex = 0;
    }

    public bool Contains(T item)
    {
        EqualityComparer<T> comparer = EqualityComparer<T>.Default;

        for (int logicalIndex = 0; logicalIndex < Count; logicalIndex++)
        {
            if (comparer.Equals(_buffer[GetPhysicalIndex(logicalIndex)], item))
                return true;
        }

        return false;
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
        ArgumentNullException.ThrowIfNull(array);

        // An arrayIndex equal to array.Length is accepted, but it only passes the size check when
        // Count is 0.
        if (arrayIndex < 0 || arrayIndex > array.Length)
            throw new ArgumentOutOfRangeException(nameof(arrayIndex));

        if (array.Length - arrayIndex < Count)
            throw new ArgumentException("Destination array is too small.", nameof(array));

        // The copy is done in two runs: first from the head to the end of the array, then the
        // wrapped remainder from slot 0. For example, with length 4, head 3 and Count 4, one item
        // is copied first and then three from slot 0.
        int firstSegmentCount = Math.Min(Count, _buffer.Length - _headIndex);
        Array.Copy(_buffer, _headIndex, array, arrayIndex, firstSegmentCount);

        int remainingCount = Count - firstSegmentCount;
        if (remainingCount > 0)
        {
            Array.Copy(_buffer, 0, array, arrayIndex + firstSegmentCount, remainingCount);
        }
    }

    public bool Remove(T item)
    {
        EqualityComparer<T> comparer = EqualityComparer<T>.Default;

        for (int logicalIndex = 0; logicalIndex < Count; logicalIndex++)
        {
            int physicalIndex = GetPhysicalIndex(logicalIndex);
            if (!comparer.Equals(_buffer[physicalIndex], item))
                continue;

            RemoveAtLogicalIndex(logicalIndex);
            return true;
        }

        return false;
    }

    private void OverwriteOldest(T item)
    {
        _buffer[_headIndex] = item;
        // Advancing the head by one, with wraparound, makes the slot just written the newest item.
        // This holds because the tail, head plus Count modulo the length, now lands on that slot.
        _headIndex = GetPhysicalIndex(1);
    }

    private void EnsureCapacityForOneMoreItem()
    {
        if (Count < _buffer.Length)
            return;

        int newCapacity = Math.Min(_buffer.Length * 2, _maxCapacity);
        // Resizing keeps the slots in place. This preserves order only because _headIndex is still
        // 0 here: the head moves only once the array is full at the cap, and after that the array
        // never grows again.
        Array.Resize(ref _buffer, newCapacity);
    }

    private int GetPhysicalIndex(int logicalIndex) =>
        (_headIndex + logicalIndex) % _buffer.Length;

    private int GetTailIndex() =>
        (_headIndex + Count) % _buffer.Length;

    private void RemoveAtLogicalIndex(int logicalIndex)
    {
        // Each later item moves back one logical position while the head stays fixed, which costs
        // O(n) per removal.
        for (int currentLogicalIndex = logicalIndex; currentLogicalIndex < Count - 1; currentLogicalIndex++)
        {
            int currentIndex = GetPhysicalIndex(currentLogicalIndex);
            int nextIndex = GetPhysicalIndex(currentLogicalIndex + 1);
            _buffer[currentIndex] = _buffer[nextIndex];
        }

        int lastIndex = GetPhysicalIndex(Count - 1);
        // The vacated last slot is reset so it no longer holds a reference.
        _buffer[lastIndex] = default!;
        Count--;
    }
}
