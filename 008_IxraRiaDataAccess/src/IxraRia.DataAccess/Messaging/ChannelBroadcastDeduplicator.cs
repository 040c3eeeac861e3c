using System.Collections.Concurrent;
using System.Diagnostics;

namespace IxraRia.DataAccess.Messaging;

// Collapses the cross-generation echo of one server broadcast: the same change can arrive once on the
// modern and once on the legacy channel generation, as two raw messages of the same type for the same
// account. Without this, a consumer sees the pair and runs its work twice.
internal sealed class ChannelBroadcastDeduplicator
{
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromSeconds(5);

    enum ChannelGeneration { Legacy, Modern }

    /// <summary>
    /// The channel is not part of the key, so both generations share one entry per account and
    /// message type.
    /// </summary>
    readonly record struct BroadcastKey(long AccountId, string MessageType);

    readonly record struct Delivery(ChannelGeneration Channel, long At);

    readonly ConcurrentDictionary<BroadcastKey, Delivery> _delivered = new();
    readonly TimeSpan _window;

    public ChannelBroadcastDeduplicator() : this(DefaultWindow)
    {
    }

    public ChannelBroadcastDeduplicator(TimeSpan window)
    {
        // A zero window is allowed and drops nothing, because no elapsed time is below zero.
        if (window < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(window), window, "The window cannot be negative.");
        }

        _window = window;
    }

    // Drop a raw message that is the echo of a broadcast already delivered on the other channel
    // generation within the window. A single atomic AddOrUpdate keeps concurrent receivers from both
    // slipping an echo between a lookup and an insert. A raw message on the SAME generation always
    // delivers.
    public bool ShouldDeliver(MessageReceivedEventArgs message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var channel = ChannelGenerationOf(message.Identifier);
        var key = new BroadcastKey(message.AccountId, message.MessageType);
        // Stopwatch ticks are monotonic, so wall-clock changes do not stretch or cut the window.
        var now = Stopwatch.GetTimestamp();

        // Sweep before updating: a key that is never seen again must not accumulate forever.
        PruneExpired(now);

        var deliver = true;

        _delivered.AddOrUpdate(
            key,
            _ => new Delivery(channel, now),
            (_, previous) =>
            {
                // The update factory can run more than once under contention, so this reset keeps
                // a false from a discarded run from leaking.
                deliver = true;

                if (previous.Channel != channel && Stopwatch.GetElapsedTime(previous.At, now) < _window)
                {
                    // Echo of the server broadcast already delivered on the other generation: drop it
                    // and keep the original timestamp, so the suppression window does not slide.
                    deliver = false;
                    return previous;
                }

                // On the same generation or after the window, this message is recorded and the
                // next echo is measured from it.
                return new Delivery(channel, now);
            });

        return deliver;
    }

    // Identifiers of the modern generation name the V1 firm clients channel; anything else is treated
    // as Legacy.
    static ChannelGeneration ChannelGenerationOf(string identifier)
    {
        return identifier.Contains("V1::Firm::ClientsChannel", StringComparison.Ordinal)
            ? ChannelGeneration.Modern
            : ChannelGeneration.Legacy;
    }

    // The remove compares the value too: a concurrent write makes it unequal and the key is simply left
    // for a later sweep.
    void PruneExpired(long now)
    {
        // Enumerating a ConcurrentDictionary does not throw on concurrent writes.
        foreach (var (key, delivery) in _delivered)
        {
            if (Stopwatch.GetElapsedTime(delivery.At, now) >= _window)
            {
                _delivered.TryRemove(new KeyValuePair<BroadcastKey, Delivery>(key, delivery));
            }
        }
    }
}
