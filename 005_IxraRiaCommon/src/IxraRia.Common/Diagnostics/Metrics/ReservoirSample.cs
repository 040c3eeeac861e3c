namespace IxraRia.Common.Diagnostics.Metrics;

/// <summary>
/// A uniform random sample of at most a fixed number of values out of any number added (reservoir sampling),
/// so the percentiles of a long run are estimated in bounded memory. Not thread-safe.
/// </summary>
public sealed class ReservoirSample
{
    private readonly double[] _values;
    private long _seen;

    public ReservoirSample(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _values = new double[capacity];
    }

    public void Add(double value)
    {
        _seen++;
        if (_seen <= _values.Length)
        {
            _values[_seen - 1] = value;
            return;
        }

        var slot = Random.Shared.NextInt64(_seen);
        if (slot < _values.Length)
            _values[slot] = value;
    }

    /// <summary>A copy of the kept values, in no particular order.</summary>
    public double[] CopyValues()
    {
        return _values.AsSpan(0, (int)Math.Min(_seen, _values.Length)).ToArray();
    }

    /// <summary>The nearest-rank percentile of sorted values: the smallest value that at least
    /// <paramref name="percentile"/> percent of the values are less than or equal to; 0 when there are none.</summary>
    public static double NearestRankPercentile(double[] sortedValues, double percentile)
    {
        if (sortedValues.Length == 0)
            return 0;

        var rank = (int)Math.Ceiling(percentile / 100d * sortedValues.Length);
        return sortedValues[Math.Clamp(rank, 1, sortedValues.Length) - 1];
    }
}
