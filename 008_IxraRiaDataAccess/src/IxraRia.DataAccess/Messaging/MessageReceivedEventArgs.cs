/*
 * Event data for a received channel message: the raw channel identifier, the account id and the
 * message type.
 */
namespace IxraRia.DataAccess.Messaging;

public class MessageReceivedEventArgs(string identifier, long accountId, string messageType) : EventArgs
{
    public string Identifier { get; } = identifier;
    public long AccountId { get; } = accountId;
    public string MessageType { get; } = messageType;
}
