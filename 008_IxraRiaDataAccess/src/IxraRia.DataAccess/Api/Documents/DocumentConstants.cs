/*
 * Sets the document listing page size to 500 and names the notification state strings.
 */
namespace IxraRia.DataAccess.Api.Documents;

public static class DocumentListing
{
	public const int PageSize = 500;
}

public static class DocumentNotificationStates
{
	public const string Quiet = "quiet";
	public const string PendingToClient = "pending_to_client";
	public const string Sent = "sent";
}
