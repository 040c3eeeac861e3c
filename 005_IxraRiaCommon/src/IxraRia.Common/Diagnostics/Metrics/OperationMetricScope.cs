/*
 * Measures one operation from its creation until Dispose and hands one OperationSample to its
 * sink. Begin makes the new scope the ambient one in an AsyncLocal, linked to the previous ambient
 * scope as its parent. Dispose restores that parent, so scopes must be disposed innermost first.
 * The static ToCurrent methods add to the ambient scope and to every ancestor, while the instance
 * methods change only their own scope. Counters are updated with Interlocked so that concurrent
 * callers can add to one scope.
 */
using System.Diagnostics;

namespace IxraRia.Common.Diagnostics.Metrics;

public sealed class OperationMetricScope : IDisposable
{
    public const string UnknownResult = "Unknown";

    private const int CacheUnset = 0;
    private const int CacheHitValue = 1;
    private const int CacheMissValue = 2;
    /// <summary>
    /// -1 means no queue wait was set. SetQueueWait clamps values to 0 or more, so a real wait
    /// never equals it.
    /// </summary>
    private const long UnsetQueueWait = -1;

    private static readonly AsyncLocal<OperationMetricScope?> AmbientScope = new();

    private readonly IMetricsSink? _sink;
    private readonly OperationMetricScope? _parent;
    private readonly string _operation;
    private readonly DateTime _startedAtUtc;
    private readonly long _startTimestamp;

    private string _result = UnknownResult;
    private int _cacheState;
    private int _backendRequestCount;
    private long _backendWaitTicks;
    private long _lockWaitTicks;
    private long _bytes;
    private int _itemCount;
    private long _queueWaitTicks = UnsetQueueWait;
    private bool _discarded;
    private int _disposed;

    /// <summary>
    /// Used only for Disabled. With no sink, every instance method returns at once, and the scope
    /// never becomes ambient.
    /// </summary>
    private OperationMetricScope()
    {
        _operation = string.Empty;
    }

    private OperationMetricScope(string operation, IMetricsSink sink, OperationMetricScope? parent)
    {
        _operation = operation;
        _sink = sink;
        _parent = parent;
        _startedAtUtc = DateTime.UtcNow;
        _startTimestamp = Stopwatch.GetTimestamp();
    }

    public static OperationMetricScope Disabled { get; } = new();
    public static OperationMetricScope? Current => AmbientScope.Value;
    public bool IsEnabled => _sink is not null;

    public static void AddBackendRequestToCurrent(TimeSpan waitTime)
    {
        // Walks up through _parent so that outer operations also count backend calls made inside
        // nested scopes; a zero wait still increments the count.
        for (var current = AmbientScope.Value; current is not null; current = current._parent)
        {
            Interlocked.Increment(ref current._backendRequestCount);
            Interlocked.Add(ref current._backendWaitTicks, waitTime.Ticks);
        }
    }

    public static void AddLockWaitToCurrent(TimeSpan waitTime)
    {
        if (waitTime <= TimeSpan.Zero)
            return;

        for (var current = AmbientScope.Value; current is not null; current = current._parent)
        {
            Interlocked.Add(ref current._lockWaitTicks, waitTime.Ticks);
        }
    }

    public static void MarkCacheMissOnCurrent()
    {
        for (var current = AmbientScope.Value; current is not null; current = current._parent)
        {
            // Exchange makes a miss final: it overwrites an earlier hit, and a later MarkCacheHit
            // cannot undo it because that method only moves from the unset state.
            Interlocked.Exchange(ref current._cacheState, CacheMissValue);
        }
    }

    public void SetResult(string result)
    {
        if (_sink is null)
            return;

        _result = result;
    }

    public void MarkCacheHit()
    {
        if (_sink is null)
            return;

        Interlocked.CompareExchange(ref _cacheState, CacheHitValue, CacheUnset);
    }

    public void AddBytes(long bytes)
    {
        if (_sink is null)
            return;

        Interlocked.Add(ref _bytes, bytes);
    }

    public void AddItems(int count)
    {
        if (_sink is null)
            return;

        Interlocked.Add(ref _itemCount, count);
    }

    public void SetQueueWait(TimeSpan queueWait)
    {
        if (_sink is null)
            return;

        Interlocked.Exchange(ref _queueWaitTicks, Math.Max(0, queueWait.Ticks));
    }

    public void Discard()
    {
        if (_sink is null)
            return;

        _discarded = true;
    }

    public void Dispose()
    {
        if (_sink is null)
            return;

        // Exchange lets exactly one call go on, so a second Dispose neither restores the ambient
        // scope again nor records a duplicate sample.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // The ambient scope is restored before the discard check, so a discarded scope also stops
        // being the parent of scopes begun later.
        AmbientScope.Value = _parent;

        if (_discarded)
            return;

        var queueWaitTicks = Interlocked.Read(ref _queueWaitTicks);
        // Duration comes from Stopwatch timestamps rather than from the UtcNow start, so
        // wall-clock adjustments do not affect it; an unset cache state becomes a null CacheHit.
        var sample = new OperationSample(
            _operation,
            _startedAtUtc,
            Stopwatch.GetElapsedTime(_startTimestamp),
            _result,
            ToCacheHit(Volatile.Read(ref _cacheState)),
            Volatile.Read(ref _backendRequestCount),
            TimeSpan.FromTicks(Interlocked.Read(ref _backendWaitTicks)),
            TimeSpan.FromTicks(Interlocked.Read(ref _lockWaitTicks)),
            Interlocked.Read(ref _bytes),
            Volatile.Read(ref _itemCount),
            queueWaitTicks == UnsetQueueWait ? null : TimeSpan.FromTicks(queueWaitTicks));

        _sink.Record(sample);
    }

    internal static OperationMetricScope Begin(string operation, IMetricsSink sink)
    {
        // The current ambient scope, if there is one, becomes the parent that static additions
        // also reach.
        var scope = new OperationMetricScope(operation, sink, AmbientScope.Value);
        AmbientScope.Value = scope;
        return scope;
    }

    private static bool? ToCacheHit(int cacheState)
    {
        return cacheState switch
        {
            CacheHitValue => true,
            CacheMissValue => false,
            _ => null
        };
    }
}
