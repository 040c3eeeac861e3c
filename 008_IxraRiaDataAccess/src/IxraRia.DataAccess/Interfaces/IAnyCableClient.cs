/*
 * Contract for a cable client with a WebSocket state, message and connection events, and run, stop
 * and reconnect calls.
 */
using IxraRia.DataAccess.Messaging;

namespace IxraRia.DataAccess.Interfaces;

public interface IAnyCableClient
{
	event EventHandler<MessageReceivedEventArgs> MessageReceived;

	event EventHandler<CableConnectionEventArgs> ConnectionStateChanged;

	System.Net.WebSockets.WebSocketState State { get; }

	Task RunAsync();

	Task StopAsync();

	void Reconnect();
}
