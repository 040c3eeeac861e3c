namespace IxraRia.Drive.Application.FileSystem.Versions;

/// <summary>
/// Half-open byte interval [<see cref="Offset"/>, <see cref="Offset"/> + <see cref="Length"/>) within a blob.
/// </summary>
public readonly record struct ByteRange(long Offset, long Length)
{
    /// <summary>
    /// The end is exclusive. For example, Offset 10 and Length 5 give End 15, covering bytes 10
    /// through 14.
    /// </summary>
    public long End => Offset + Length;

    public override string ToString() => $"[{Offset}, {End})";
}
