// Stand-in for the service's server: the /cable web socket (AnyCable protocol as the client speaks it).
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

/// <summary>
/// /cable?token=…: welcome, subscribe → confirm_subscription (ClientsChannel and V1::Firm::ClientsChannel),
/// pings both ways, and the signals of the firm's accounts: the legacy format on ClientsChannel
/// (<c>{"id","signal":"clientUpdated"}</c>) and the modern one on V1::Firm::ClientsChannel
/// (<c>{"resource":{"id"},"type":"client","event":"updated"}</c>).
/// </summary>
public sealed class CableHub
{
    public const string LegacyChannel = "ClientsChannel";
    public const string ModernChannel = "V1::Firm::ClientsChannel";

    private readonly ServerState _state;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<Guid, Connection> _connections = new();

    public CableHub(ServerState state, ILogger logger)
    {
        _state = state;
        _logger = logger;
        state.AccountChanged += (firmId, accountId, change) => _ = BroadcastAsync(firmId, accountId, change);
    }

    private sealed class Connection(WebSocket socket, long firmId)
    {
        public WebSocket Socket { get; } = socket;
        public long FirmId { get; } = firmId;
        public ConcurrentDictionary<string, string> Subscriptions { get; } = new(); // channel -> identifier
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public async Task SendAsync(JObject message, CancellationToken cancellationToken)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            await _sendLock.WaitAsync(cancellationToken);
            try
            {
                if (Socket.State == WebSocketState.Open)
                    await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }

    public async Task HandleAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("Expected a web socket request.");
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var aborted = context.RequestAborted;
        Session session;
        try
        {
            session = _state.Authorize("Bearer " + context.Request.Query["token"], allowPaused: true);
        }
        catch (ApiError e)
        {
            _logger.LogInformation("Cable connection refused: {Reason}", e.Reason);
            var refused = new Connection(socket, 0);
            await refused.SendAsync(new JObject { ["type"] = "disconnect", ["reason"] = "unauthorized", ["reconnect"] = false }, aborted);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "unauthorized", aborted);
            return;
        }

        var connection = new Connection(socket, session.Firm.Id);
        var id = Guid.NewGuid();
        _connections[id] = connection;
        _logger.LogInformation("Cable connected: {Email} (firm {FirmId})", session.User.Email, session.Firm.Id);
        using var pingCts = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        var pinger = PingAsync(connection, TimeSpan.FromSeconds(Math.Max(1, _state.Seed.CablePingSeconds)), pingCts.Token);
        try
        {
            await connection.SendAsync(new JObject { ["type"] = "welcome", ["sid"] = id.ToString("N") }, aborted);
            await ReceiveAsync(connection, aborted);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // The client went away.
        }
        finally
        {
            _connections.TryRemove(id, out _);
            await pingCts.CancelAsync();
            await pinger;
            _logger.LogInformation("Cable disconnected: {Email}", session.User.Email);
        }
    }

    private async Task ReceiveAsync(Connection connection, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        while (connection.Socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await connection.Socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cancellationToken);
                    return;
                }

                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            JObject command;
            try
            {
                command = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            }
            catch (JsonException)
            {
                continue;
            }

            if ((string?)command["type"] == "ping")
            {
                await connection.SendAsync(new JObject { ["type"] = "pong" }, cancellationToken);
                continue;
            }

            var identifier = (string?)command["identifier"];
            string? channel = null;
            try
            {
                channel = identifier == null ? null : (string?)JObject.Parse(identifier)["channel"];
            }
            catch (JsonException)
            {
            }

            switch ((string?)command["command"])
            {
                case "subscribe" when channel is LegacyChannel or ModernChannel:
                    connection.Subscriptions[channel] = identifier!;
                    await connection.SendAsync(new JObject { ["identifier"] = identifier, ["type"] = "confirm_subscription" }, cancellationToken);
                    break;
                case "subscribe":
                    await connection.SendAsync(new JObject { ["identifier"] = identifier, ["type"] = "reject_subscription" }, cancellationToken);
                    break;
                case "unsubscribe" when channel != null:
                    connection.Subscriptions.TryRemove(channel, out _);
                    break;
            }
        }
    }

    private static async Task PingAsync(Connection connection, TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await Task.Delay(interval, cancellationToken);
                await connection.SendAsync(new JObject { ["type"] = "ping", ["message"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, cancellationToken);
            }
        }
        catch (Exception e) when (e is OperationCanceledException or WebSocketException or ObjectDisposedException)
        {
        }
    }

    /// <summary>The change of an account, on both channels of every connection of its firm that subscribed to them.</summary>
    private async Task BroadcastAsync(long firmId, long accountId, string change)
    {
        var signal = "client" + string.Concat(change.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
        _logger.LogInformation("Cable signal {Signal} for account {AccountId} (firm {FirmId})", signal, accountId, firmId);
        foreach (var connection in _connections.Values.Where(c => c.FirmId == firmId))
        {
            try
            {
                if (connection.Subscriptions.TryGetValue(LegacyChannel, out var legacy))
                {
                    await connection.SendAsync(new JObject
                    {
                        ["identifier"] = legacy,
                        ["message"] = new JObject { ["id"] = accountId, ["signal"] = signal },
                    }, CancellationToken.None);
                }

                if (connection.Subscriptions.TryGetValue(ModernChannel, out var modern))
                {
                    await connection.SendAsync(new JObject
                    {
                        ["identifier"] = modern,
                        ["message"] = new JObject { ["resource"] = new JObject { ["id"] = accountId }, ["type"] = "client", ["event"] = change },
                    }, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException)
            {
                // That connection is going away; its handler cleans up.
            }
        }
    }
}
