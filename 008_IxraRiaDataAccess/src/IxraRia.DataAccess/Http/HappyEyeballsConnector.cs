using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace IxraRia.DataAccess.Http;

// Races connection attempts across the resolved addresses of both address families instead of trying
// them strictly in order, so an unreachable destination of one family does not hold up the other.
internal sealed class HappyEyeballsConnector
{
    // The connection attempt delay recommended by RFC 8305.
    public static readonly TimeSpan DefaultAttemptDelay = TimeSpan.FromMilliseconds(250);

    private readonly IHostAddressResolver _resolver;

    private readonly IEndPointConnector _connector;

    private readonly TimeSpan _attemptDelay;

    public HappyEyeballsConnector(IHostAddressResolver resolver, IEndPointConnector connector, TimeSpan attemptDelay)
    {
        _resolver = resolver;
        _connector = connector;
        _attemptDelay = attemptDelay;
    }

    /// <summary>
    /// Returns the first socket to connect. It fails with HostNotFound when no IPv4 or IPv6 address
    /// resolves, or with an AggregateException that holds every attempt's failure.
    /// </summary>
    public async Task<Socket> ConnectAsync(DnsEndPoint endPoint, CancellationToken cancellationToken)
    {
        var resolved = await _resolver.ResolveAsync(endPoint.Host, cancellationToken).ConfigureAwait(false);
        // Addresses of any other family are dropped here, so a non-empty lookup can still leave
        // none.
        var addresses = InterleaveByFamily(resolved);

        // The same error a failed name lookup reports.
        if (addresses.Count is 0) throw new SocketException((int)SocketError.HostNotFound);

        // Attempts and the stagger delay share this token, so both stop on external cancellation
        // or when the finally block cancels.
        using var attempts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var inFlight = new List<Task<Socket>>();
        var failures = new List<Exception>();
        var nextAddress = 0;
        Task? stagger = null;

        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Launch the next attempt immediately when nothing is in flight — either the
                // previous one lost outright (fallback) or this is the first — otherwise only
                // once the stagger delay has elapsed (concurrent attempts).
                if (nextAddress < addresses.Count && (inFlight.Count is 0 || stagger is { IsCompleted: true }))
                {
                    var address = addresses[nextAddress++];
                    inFlight.Add(_connector.ConnectAsync(new IPEndPoint(address, endPoint.Port), attempts.Token));
                    // There is no delay after the last address, so the wait below then covers
                    // attempts only.
                    stagger = nextAddress < addresses.Count ? Task.Delay(_attemptDelay, attempts.Token) : null;
                }

                // This is reached only once every address has been tried and has failed.
                if (inFlight.Count is 0) throw new AggregateException($"Could not connect to any address of '{endPoint.Host}'.", failures);

                Task completed;
                if (stagger is not null)
                    completed = await Task.WhenAny(Enumerable.Append(inFlight, stagger)).ConfigureAwait(false);
                else
                {
                    IEnumerable<Task> x = inFlight;
                    completed = await Task.WhenAny(x).ConfigureAwait(false);
                }

                // The delay elapsed, so loop back to launch the next address; stagger stays
                // completed until it is replaced.
                if (completed == stagger) continue;

                Task<Socket> attempt = (Task<Socket>)completed;
                // The attempt is removed before returning, so the winner is not among the losers
                // disposed in the finally block.
                inFlight.Remove(attempt);

                if (attempt.IsCompletedSuccessfully) return attempt.Result;

                // An external cancellation fails every in-flight attempt with a cancellation;
                // surface that as the cancellation rather than as that attempt's failure.
                cancellationToken.ThrowIfCancellationRequested();

                // A cancelled attempt has no exception, so a cancellation is recorded in its
                // place.
                failures.Add(attempt.Exception?.InnerException ?? new TaskCanceledException(attempt));
            }
        }
        finally
        {
            // Stop the remaining attempts; any that still connect have their sockets disposed.
            attempts.Cancel();
            AbandonLosers(inFlight);
        }
    }

    // Alternate families, IPv6 first. Order within each family is the resolver's own.
    internal static IReadOnlyList<IPAddress> InterleaveByFamily(IReadOnlyList<IPAddress> addresses)
    {
        // For example, [v4a, v4b, v6a] becomes [v6a, v4a, v4b].
        var firstV6 = new Queue<IPAddress>(addresses.Where(address => address.AddressFamily is AddressFamily.InterNetworkV6));
        var firstV4 = new Queue<IPAddress>(addresses.Where(address => address.AddressFamily is AddressFamily.InterNetwork));
        var interleaved = new List<IPAddress>(addresses.Count);

        while (firstV6.Count > 0 || firstV4.Count > 0)
        {
            if (firstV6.TryDequeue(out var v6)) interleaved.Add(v6);
            if (firstV4.TryDequeue(out var v4)) interleaved.Add(v4);
        }

        return interleaved;
    }

    // The losers' continuations dispose their sockets when (if) their handshakes finish.
    private static void AbandonLosers(IEnumerable<Task<Socket>> losers)
    {
        foreach (var loser in losers)
        {
            loser.ContinueWith(
                static finished =>
                {
                    // Reading Exception marks a faulted loser as observed, so it does not surface
                    // as an unobserved task exception.
                    _ = finished.Exception;
                    if (finished.IsCompletedSuccessfully) finished.Result.Dispose();
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
    }
}
