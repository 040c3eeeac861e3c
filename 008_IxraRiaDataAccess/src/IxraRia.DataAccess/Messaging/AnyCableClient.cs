/*
 * Keeps a WebSocket subscription to a set of server channels alive and turns the channel
 * broadcasts it receives into MessageReceived events. RunAsync and Reconnect take the semaphore,
 * stop any current socket, then run a loop: refresh the access token, connect with the token in
 * the URL, subscribe to every channel, start a ping task and read messages until the socket closes
 * or fails. After a drop, the loop waits as the reconnect policy says and retries on a new socket.
 * A server disconnect marked unauthorized flags the current token for the next refresh. Both
 * message formats are parsed and duplicates across channels are dropped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IxraRia.Common.Logging;
using IxraRia.DataAccess.Exceptions;
using IxraRia.DataAccess.Http;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Messaging
{
    public class AnyCableClient : IAnyCableClient, IDisposable
    {
        public event EventHandler<MessageReceivedEventArgs> MessageReceived = null;
        public event EventHandler<CableConnectionEventArgs> ConnectionStateChanged = null;
        public const string LegacyClientsChannel = "ClientsChannel";
        public const string ModernFirmClientsChannel = "V1::Firm::ClientsChannel";

        private static readonly Uri DefaultApplicationUrl = new Uri("https://lannetec.example/");
        /// <summary>
        /// Both channels are subscribed by default, and each can carry the same broadcast, which is
        /// why ProcessMessage runs every parsed message through the deduplicator.
        /// </summary>
        private static readonly string[] DefaultChannels = { LegacyClientsChannel, ModernFirmClientsChannel };
        private static readonly TimeSpan DefaultStopTimeout = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan DefaultKeepAliveInterval = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan DefaultHeartbeatInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan DefaultStableConnectionThreshold = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Used whenever no policy is passed; this static instance is built once and shared by
        /// every client relying on the default.
        /// </summary>
        private static readonly IReconnectPolicy DefaultReconnectPolicy = new ExponentialReconnectPolicy(null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));
        /// <summary>
        /// Sets how long pong counts are gathered before one debug line reports them.
        /// </summary>
        private static readonly TimeSpan HeartbeatStatsInfoLogThreshold = TimeSpan.FromMinutes(15);
        /// <summary>
        /// The minimum gap between two warnings about failed pong sends, so a dead socket cannot
        /// flood the log.
        /// </summary>
        private static readonly TimeSpan HeartbeatStatsErrorLogThreshold = TimeSpan.FromMinutes(5);

        private readonly ILogger _logger;
        private readonly SemaphoreSlim _semaphore;
        private readonly IClientWebSocketFactory _webSocketFactory;
        private readonly IConnectionInfo _connectionInfo;
        private readonly IAccessTokenRefresher _accessTokenRefresher;
        /// <summary>
        /// Created once per client, so whatever it remembers carries across reconnects.
        /// </summary>
        private readonly ChannelBroadcastDeduplicator _deduplicator = new ChannelBroadcastDeduplicator();
        private readonly System.Uri _baseApplicationUrl;
        private readonly TimeSpan _socketKeepAliveInterval;
        private readonly bool _useSecureSocket;
        private readonly IReconnectPolicy _reconnectPolicy;
        private readonly TimeSpan _stableConnectionThreshold;
        private readonly IReadOnlyCollection<string> _channels;
        /// <summary>
        /// Passed to every ConnectAsync call for the handshake; with disposeHandler true, disposing
        /// it in Dispose also disposes the handler.
        /// </summary>
        private readonly HttpMessageInvoker _handshakeInvoker = new(LanneTecHttpHandler.Create(true, false), disposeHandler: true);
        /// <summary>
        /// Never null after construction: EnsureStoppedAsync disposes it and puts a new unconnected
        /// socket in its place.
        /// </summary>
        private IClientWebSocket _webSocket;
        /// <summary>
        /// A new source is made on every loop iteration; EnsureStoppedAsync cancels it, which is
        /// how a stop ends the running loop.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Recorded in BuildConnectionUrl so that an unauthorized disconnect can report which token
        /// the server refused.
        /// </summary>
        private string _connectionAccessToken;
        /// <summary>
        /// Set by HandleDisconnectMessage, passed to the refresher before the next attempt, and
        /// cleared only after a refresh succeeds.
        /// </summary>
        private string _rejectedAccessToken;
        private TimeSpan _heartbeatInterval;
        private Task _heartbeatTask;
        private CancellationTokenSource _heartbeatCts;
        /// <summary>
        /// DateTime.MinValue means no pong has been sent yet; SendPongResponse sets it on the first
        /// pong.
        /// </summary>
        private DateTime _lastPongLogTime = DateTime.MinValue;
        private int _pongsSentSinceLastLog = 0;
        /// <summary>
        /// Reads whatever socket the field holds at that moment, which after any stop is a newly
        /// created one, not the closed one.
        /// </summary>
        public WebSocketState State => _webSocket.State;

        /// <summary>
        /// True only while RunAsync or the task started by Reconnect holds the semaphore and runs
        /// the loop.
        /// </summary>
        public bool IsRunning { get; private set; }

        public AnyCableClient(IConnectionInfo connectionInfo,
            IAccessTokenRefresher accessTokenRefresher,
            Uri baseApplicationUrl,
            bool useSecureSocket = true,
            TimeSpan? socketKeepAliveInterval = null,
            TimeSpan? heartbeatInterval = null,
            IReconnectPolicy reconnectPolicy = null,
            TimeSpan? stableConnectionThreshold = null,
            IReadOnlyCollection<string> channels = null,
            IClientWebSocketFactory webSocketFactory = null,
            ILogger logger = null)
        {
            _logger = logger ?? LogManager.GetLogger();
            _webSocketFactory = webSocketFactory ?? new ClientWebSocketFactory();
            _connectionInfo = connectionInfo;
            _accessTokenRefresher = accessTokenRefresher;

            _baseApplicationUrl = baseApplicationUrl ?? DefaultApplicationUrl;
            _useSecureSocket = useSecureSocket;
            _socketKeepAliveInterval = socketKeepAliveInterval ?? DefaultKeepAliveInterval;
            _heartbeatInterval = heartbeatInterval ?? DefaultHeartbeatInterval;
            _reconnectPolicy = reconnectPolicy ?? DefaultReconnectPolicy;
            _stableConnectionThreshold = stableConnectionThreshold ?? DefaultStableConnectionThreshold;
            // A null or empty collection falls back to both default channels.
            _channels = channels is { Count: > 0 } ? channels : DefaultChannels;

            // Created here so State and EnsureStoppedAsync can read the socket before the first
            // connection.
            _webSocket = CreateWebSocket();
            _semaphore = new SemaphoreSlim(1, 1);
        }

        public void Dispose()
        {
            // StopAsync runs on a pool thread and is waited for at most DefaultStopTimeout (10
            // seconds); the disposals below run either way.
            var stopTask = Task.Run(StopAsync);
            var stopTaskCompletedInTime = stopTask.Wait(DefaultStopTimeout);

            if (!stopTaskCompletedInTime)
            {
                _logger.Warn($"Failed to stop any cable client for '{DefaultStopTimeout}'.");
            }

            _cancellationTokenSource?.Dispose();
            _heartbeatCts?.Dispose();
            _semaphore.Dispose();
            _webSocket.Dispose();
            _handshakeInvoker.Dispose();
        }

        /// <summary>
        /// The semaphore lets only one connection loop run at a time, so a second RunAsync waits
        /// for the first loop to end. The task completes when the loop stops after a cancellation
        /// or when the policy gives up. Errors are logged and not rethrown.
        /// </summary>
        public async Task RunAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            try
            {
                IsRunning = true;
                await EnsureStoppedAsync().ConfigureAwait(false);
                await ConnectAndListenWithReconnectAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error running AnyCableClient");
            }
            finally
            {
                IsRunning = false;
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns at once and does its work in the background. EnsureStoppedAsync runs before the
        /// semaphore is taken: it cancels the running loop's token, so that loop ends and releases
        /// the semaphore, and only then can this task get it. Taking the semaphore first would wait
        /// on a loop that nothing has told to stop.
        /// </summary>
        public void Reconnect()
        {
            var authInfo = _connectionInfo.GetAuthorizationInfo();
            if (authInfo == null)
            {
                _logger.Warn("Reconnect called but connection is not authorized", State);
                return;
            }
            _logger.Info($"Manual Reconnect triggered.", State);

            Task.Run(async () =>
            {
                await EnsureStoppedAsync().ConfigureAwait(false);

                await _semaphore.WaitAsync().ConfigureAwait(false);
                try
                {
                    IsRunning = true;
                    await ConnectAndListenWithReconnectAsync().ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Error in manual reconnect");
                }
                finally
                {
                    IsRunning = false;
                    _semaphore.Release();
                }
            });
        }

        public Task StopAsync()
        {
            return EnsureStoppedAsync();
        }

        private IClientWebSocket CreateWebSocket()
        {
            return _webSocketFactory.Create(_socketKeepAliveInterval);
        }

        /// <summary>
        /// Cancels the ping task and the loop token, then closes the socket according to its state.
        /// Open needs the full close handshake. CloseReceived means the server already sent its
        /// close, so only the client's close frame is sent. Other states are left alone. Errors are
        /// logged and swallowed. The finally block always swaps in a new socket, so the next
        /// connect attempt gets one that has never been used.
        /// </summary>
        private async Task EnsureStoppedAsync()
        {
            try
            {
                if (_heartbeatCts != null)
                {
                    _heartbeatCts.Cancel();
                    _heartbeatTask = null;
                    _heartbeatCts.Dispose();
                    _heartbeatCts = null;
                }

                _cancellationTokenSource?.Cancel();
                if (_webSocket.State == WebSocketState.Open)
                {
                    _logger.Trace("Stopping WebSocket..", State);

                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client stopping", CancellationToken.None).ConfigureAwait(false);

                    _logger.Info("WebSocket closed", State);
                }
                else if (_webSocket.State == WebSocketState.CloseReceived)
                {
                    _logger.Trace("Stopping WebSocket..", State);

                    await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Client stopping", CancellationToken.None).ConfigureAwait(false);

                    _logger.Info("WebSocket closed", State);
                }
            }
            catch (WebSocketException e)
            {
                _logger.Warn(e, "WebSocketException while stopping the WebSocket", e.WebSocketErrorCode, State);
            }
            catch (ObjectDisposedException e)
            {
                _logger.Warn(e, "The WebSocket was already disposed while stopping", State);
            }
            catch (OperationCanceledException)
            {
                _logger.Info("Closing the WebSocket was cancelled while stopping", State);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Error while stopping the WebSocket");
            }
            finally
            {
                _webSocket.Dispose();
                _webSocket = CreateWebSocket();
            }
        }

        /// <summary>
        /// Every pass through the loop is one connection attempt, and the attempt count is kept
        /// across passes for the reconnect policy.
        /// </summary>
        private async Task ConnectAndListenWithReconnectAsync()
        {
            var reconnectAttempts = 0;

            while (true)
            {
                // The previous pass's source, already cancelled by the EnsureStoppedAsync at the
                // bottom of the loop, is replaced, so that cancel does not end the loop.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new();
                var cancellationToken = _cancellationTokenSource.Token;
                long? connectedTimestamp = null;

                try
                {
                    // Runs before every attempt, so a token flagged as rejected during the last
                    // connection is refreshed before it is reused.
                    await TryRefreshAccessTokenAsync().ConfigureAwait(false);

                    var connectionUrl = BuildConnectionUrl();
                    _logger.Info($"Attempting WebSocket connection to '{connectionUrl.GetComponents(UriComponents.HostAndPort, UriFormat.UriEscaped)}'. " +
                                  $"Attempt #{reconnectAttempts + 1}. Current state: {_webSocket.State}.");

                    await _webSocket.ConnectAsync(connectionUrl, _handshakeInvoker, cancellationToken).ConfigureAwait(false);

                    connectedTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                    _logger.Info($"WebSocket connected successfully. State: {_webSocket.State}.");

                    await SendSubscribeMessageAsync(cancellationToken).ConfigureAwait(false);
                    RaiseConnectionStateChanged(true);

                    // Linked to the loop token, so cancelling either one stops the pings.
                    // EnsureStoppedAsync disposes this source.
                    _heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    _heartbeatTask = Task.Run(() => SendPeriodicKeepAliveAsync(_heartbeatCts.Token));

                    // Returns without throwing on a close, an error or a cancellation.
                    await ReceiveMessagesAsync(cancellationToken).ConfigureAwait(false);

                    // ReceiveMessagesAsync exits quietly when cancelled, so the cancellation is
                    // rethrown here to end the loop instead of counting it as a drop.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Reached when the server closed the socket or the receive loop hit an error;
                    // the code below then waits and retries.
                    RaiseConnectionStateChanged(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.Info("Connection attempt cancelled.", State);
                    break;
                }
                catch (WebSocketException e)
                {
                    var currentState = _webSocket.State;
                    _logger.Warn($"WebSocketException: {e.Message} (Code {e.WebSocketErrorCode}). State before error: {currentState}. Attempting to reconnect...");

                    RaiseConnectionStateChanged(false);
                }
                catch (RefreshTokenException e)
                {
                    _logger.Warn($"Failed to refresh access token before reconnect: {e.GetInnerMessage()}. Attempting to reconnect...");
                }
                catch (Exception e)
                {
                    _logger.Error(e, "General error during Connect. Attempting to reconnect...");
                    RaiseConnectionStateChanged(false);
                }

                // A connection that stayed open past the threshold was genuinely alive, so a
                // later drop is treated as a fresh failure instead of extending the backoff
                if (connectedTimestamp.HasValue &&
                    System.Diagnostics.Stopwatch.GetElapsedTime(connectedTimestamp.Value) >= _stableConnectionThreshold)
                {
                    reconnectAttempts = 0;
                }

                // Example with the default 1-minute threshold: a connection that lasted 90 seconds
                // resets the count to 0, so it becomes 1 and the shortest delay is used again; a
                // connection that lasted 10 seconds after two earlier failures makes the count 3.
                reconnectAttempts += 1;

                if (!_reconnectPolicy.ShouldRetry(reconnectAttempts))
                {
                    _logger.Error($"Reached maximum reconnect attempts: {reconnectAttempts}, RetryPolicy: '{_reconnectPolicy}'.", State);
                    break;
                }

                var delay = _reconnectPolicy.GetRetryDelay(reconnectAttempts);
                _logger.Info($"Waiting {delay.TotalSeconds} seconds before next reconnect attempt...", State);

                try
                {
                    // Uses this pass's token, so stopping the client during the wait ends the loop
                    // instead of starting another attempt.
                    await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.Info("Connection attempt cancelled.", State);
                    break;
                }

                // Closes the old socket if needed and replaces it, because the next attempt
                // connects whatever socket the field holds.
                await EnsureStoppedAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Exceptions from handlers are logged so that a failing subscriber cannot break the
        /// connect loop.
        /// </summary>
        private void RaiseConnectionStateChanged(bool isConnected)
        {
            try
            {
                ConnectionStateChanged?.Invoke(this, new CableConnectionEventArgs(isConnected));
            }
            catch (Exception e)
            {
                _logger.Error(e, "ConnectionStateChanged event handler failed.", isConnected);
            }
        }
            
        private Uri BuildConnectionUrl()
        {
            var protocol = _useSecureSocket ? "wss://" : "ws://";
            var host = _baseApplicationUrl.GetComponents(UriComponents.HostAndPort, UriFormat.Unescaped);
            var authorizationInfo = _connectionInfo.GetAuthorizationInfo();
            if (authorizationInfo == null)
            {
                // A plain Exception, so the loop's general catch logs it and retries as with any
                // other failed attempt.
                throw new Exception("No authorization info available.");
            }

            Uri fullUrl;
            if (!string.IsNullOrEmpty(authorizationInfo.Domain))
            {
                fullUrl = new Uri($"{protocol}{authorizationInfo.Domain}.{host}");
            }
            else
            {
                fullUrl = new Uri($"{protocol}{host}");
            }
            _connectionAccessToken = authorizationInfo.AccessToken.Token;
            return new Uri($"{fullUrl}cable?token={authorizationInfo.AccessToken.Token}");
        }
        
        /// <summary>
        /// Any failure is wrapped in RefreshTokenException, which the loop logs and counts as a
        /// failed attempt. The rejected token is cleared only on success, so a failed refresh hands
        /// the same token to the refresher again next time.
        /// </summary>
        private async Task TryRefreshAccessTokenAsync()
        {
            try
            {
                await _accessTokenRefresher.RefreshAccessTokenIfNeeded(_rejectedAccessToken).ConfigureAwait(false);
                _rejectedAccessToken = null;
            }
            catch (Exception ex)
            {
                throw new RefreshTokenException("Failed to refresh access token", ex);
            }
        }

        /// <summary>
        /// Sends one subscribe command per channel, one after another on the same socket, before
        /// the ping task starts.
        /// </summary>
        private async Task SendSubscribeMessageAsync(CancellationToken cancellationToken)
        {
            foreach (var channel in _channels)
            {
                var subscriptionCommand = new CommandMessage
                {
                    Command = "subscribe",
                    Token = true,
                    Identifier = JsonConvert.SerializeObject(new ChannelIdentifier { Channel = channel })
                };

                var message = JsonConvert.SerializeObject(subscriptionCommand);
                _logger.Info("Sending message to channel", message);

                await _webSocket.SendAsync(
                    new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    cancellationToken).ConfigureAwait(false);

                _logger.Info("Subscribe command sent", channel, State);
            }
        }

        /// <summary>
        /// Text frames are added to messageStream until EndOfMessage, so a message larger than the
        /// 4096-byte buffer, such as 10000 bytes arriving as 4096 + 4096 + 1808, is decoded as one
        /// whole message. Binary frames are ignored. Messages are handled synchronously here, so a
        /// slow MessageReceived handler delays the next receive.
        /// </summary>
        private async Task ReceiveMessagesAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[4096];
            using var messageStream = new System.IO.MemoryStream();

            while (_webSocket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    var response = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (response.MessageType == WebSocketMessageType.Close)
                    {
                        _logger.Warn($"WebSocket close received: {response.CloseStatus} {response.CloseStatusDescription}", State);
                        break;
                    }

                    if (response.MessageType == WebSocketMessageType.Text)
                    {
                        messageStream.Write(buffer, 0, response.Count);
                        if (response.EndOfMessage)
                        {
                            // GetBuffer avoids a copy; its array can be longer than the data, so
                            // the stream length sets how many bytes are decoded.
                            var message = Encoding.UTF8.GetString(messageStream.GetBuffer(), 0, (int)messageStream.Length);
                            // Clears the stream so the next message starts empty while the buffer
                            // is reused.
                            messageStream.SetLength(0);
                            ProcessMessage(message, cancellationToken);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (WebSocketException e)
                {
                    var currentState = _webSocket.State;
                    _logger.Warn($"WebSocketException in Receive loop: {e.Message} (Code {e.WebSocketErrorCode}). State before error: {currentState}");
                    break;
                }
                catch (Exception e)
                {
                    _logger.Error(e, "General error in ReceiveMessagesAsync");
                    break;
                }
            }
        }

        private async Task SendPeriodicKeepAliveAsync(CancellationToken token)
        {
            // Holds on to the socket it was started for, so after the field is replaced it never
            // sends on the new connection.
            var socket = _webSocket;
            try
            {
                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(_heartbeatInterval, token).ConfigureAwait(false);

                    if (socket.State == WebSocketState.Open)
                    {
                        var pingMessage = "{\"type\":\"ping\"}";
                        var pingBytes = Encoding.UTF8.GetBytes(pingMessage);
                        await socket.SendAsync(
                            new ArraySegment<byte>(pingBytes),
                            WebSocketMessageType.Text,
                            endOfMessage: true,
                            cancellationToken: token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException ex) when (token.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
                _logger.Warn(ex, "Keep-alive ping failed on a dropped connection", socket.State);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in SendPeriodicKeepAliveAsync", socket.State);
            }
        }

        /// <summary>
        /// Pings are checked before trace logging, so keep-alive traffic stays out of the log. The
        /// checks match the exact compact text "type":"ping", so the same key written with spaces
        /// is not caught. Any exception, including one from a MessageReceived handler, is logged
        /// here and does not reach the receive loop.
        /// </summary>
        private void ProcessMessage(string rawMessage, CancellationToken cancellationToken)
        {
            try
            {
                if (rawMessage.Contains("\"type\":\"ping\""))
                {
                    SendPongResponse(cancellationToken);
                    return;
                }

                _logger.Trace($"Received message: '{rawMessage}'.");

                if (rawMessage.Contains("\"type\":\"disconnect\""))
                {
                    HandleDisconnectMessage(rawMessage);
                    return;
                }

                var messageEvent = ParseChannelMessage(rawMessage);
                // Null means neither message format parsed, for example a subscription
                // confirmation or other control message, and it is dropped silently.
                if (messageEvent == null) return;

                // Both channels can deliver the same broadcast - deliver it once
                if (!_deduplicator.ShouldDeliver(messageEvent))
                {
                    _logger.Trace("Duplicate broadcast dropped: the other clients channel already delivered it",
                        messageEvent.Identifier, messageEvent.AccountId, messageEvent.MessageType);
                    return;
                }

                MessageReceived?.Invoke(this, messageEvent);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error processing message", rawMessage);
            }
        }

        /// <summary>
        /// Only the unauthorized reason changes state; any other reason just falls through. The
        /// close that normally follows ends the receive loop and sets off a reconnect.
        /// </summary>
        private void HandleDisconnectMessage(string rawMessage)
        {
            DisconnectMessage disconnectMessage;
            try
            {
                disconnectMessage = JsonConvert.DeserializeObject<DisconnectMessage>(rawMessage);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error deserializing DisconnectMessage", rawMessage);
                return;
            }

            if (disconnectMessage?.Reason == DisconnectMessage.UnauthorizedReason)
            {
                _rejectedAccessToken = _connectionAccessToken;
                _logger.Warn("Server closed the connection as unauthorized. Access token will be refreshed before the next reconnect attempt.");
            }
        }

        /// <summary>
        /// The legacy shape is tried first. If it parses with a message but no identifier, the
        /// exception thrown here is logged by ProcessMessage. Only when the legacy parse yields
        /// nothing is the modern shape tried, and it needs both an identifier and a message.
        /// </summary>
        private MessageReceivedEventArgs ParseChannelMessage(string rawMessage)
        {
            var socketMessage = GetSocketMessage(rawMessage);

            if (socketMessage != null)
            {
                if(socketMessage.Identifier == null || socketMessage.Message == null)
                {
                    throw new InvalidOperationException("Identifier and Message should not be null.");
                }

                return new MessageReceivedEventArgs(
                    socketMessage.Identifier,
                    socketMessage.Message.AccountId,
                    socketMessage.Message.Signal);
            }

            var modernMessage = GetModernSocketMessage(rawMessage);

            return modernMessage is { Identifier: not null, Message: not null }
                ? new MessageReceivedEventArgs(modernMessage.Identifier, modernMessage.Message.Resource.Id, ToLanneTecMessageType(modernMessage.Message.Type, modernMessage.Message.Event))
                : null;
        }

        private ModernChannelMessage GetModernSocketMessage(string message)
        {
            try
            {
                var parsedMessage = JsonConvert.DeserializeObject<ModernChannelMessage>(message);
                // A null Message counts as not this format, so the caller returns null.
                return parsedMessage?.Message == null ? null : parsedMessage;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: type "Client" and event "profile_updated" split into "profile" and "updated",
        /// become "ProfileUpdated" and give "ClientProfileUpdated". RemoveEmptyEntries makes "a__b"
        /// the same as "a_b", and only the first letter of each part is changed.
        /// </summary>
        internal static string ToLanneTecMessageType(string type, string eventName)
        {
            var parts = eventName.Split('_', StringSplitOptions.RemoveEmptyEntries);
            var pascal = string.Concat(parts.Select(part => char.ToUpperInvariant(part[0]) + part[1..]));
            return type + pascal;
        }

        private ClientChannelMessage GetSocketMessage(string message)
        {
            try
            {
                if (message.Contains("\"type\":\"ping\""))
                    return null;

                var parsedMessage = JsonConvert.DeserializeObject<ClientChannelMessage>(message);
                // A parse that fails or has no Message returns null, so ParseChannelMessage goes
                // on to try the modern format.
                return parsedMessage?.Message == null ? null : parsedMessage;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Blocks on SendAsync because ProcessMessage is synchronous, so the receive loop waits
        /// until the pong is sent. Only sends on an open socket.
        /// </summary>
        private void SendPongResponse(CancellationToken cancellationToken)
        {
            try
            {
                if (_webSocket.State != WebSocketState.Open)
                {
                    return;
                }

                var pongMessage = "{\"type\":\"pong\"}";
                var pongBytes = Encoding.UTF8.GetBytes(pongMessage);
                _webSocket.SendAsync(
                    new ArraySegment<byte>(pongBytes),
                    WebSocketMessageType.Text,
                    endOfMessage: true,
                    cancellationToken).GetAwaiter().GetResult();
                // Counted only after a send that did not throw.
                _pongsSentSinceLastLog++;

                var now = DateTime.UtcNow;
                if (_lastPongLogTime == DateTime.MinValue)
                {
                    _lastPongLogTime = now;
                }

                // Example: 15 minutes after the first pong, the next pong logs the count, such as
                // "Sent 30 …", then resets the count and the window.
                if (now - _lastPongLogTime >= HeartbeatStatsInfoLogThreshold)
                {
                    if (_pongsSentSinceLastLog > 0)
                    {
                        _logger.Debug($"Sent {_pongsSentSinceLastLog} pong responses in the last {HeartbeatStatsInfoLogThreshold}.");
                        _pongsSentSinceLastLog = 0;
                        _lastPongLogTime = now;
                    }
                }
            }
            catch (Exception ex)
            {
                // Shares _lastPongLogTime with the stats log, so a warning also restarts the
                // 15-minute counting window while the count is kept.
                if ((DateTime.UtcNow - _lastPongLogTime) >= HeartbeatStatsErrorLogThreshold)
                {
                    _logger.Warn($"Failed to send pong response: {ex.Message}.");
                    _lastPongLogTime = DateTime.UtcNow;
                }
            }
        }
    }
}
