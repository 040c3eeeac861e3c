/*
 * Sorts exceptions from sending client notifications into Transient, Rejected or Unexpected kinds,
 * and separately reports whether a failure was a malformed (400) request. Both methods read status
 * codes from the same two exception types, so a 400 from either one is both Rejected and
 * malformed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using IxraRia.Application.Exceptions;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.Uploads.Application.Services.ClientNotifications;

internal static class ClientNotificationFailureClassifier
{
	/// <summary>
	/// Switch arms are tested top to bottom and the first match wins, so specific types and
	/// status-code guards must stay above broader arms; an AuthorizationException with a null
	/// FailureContext fails both guards and ends as Unexpected.
	/// </summary>
	public static ClientNotificationFailureKind Classify(Exception exception)
	{
		return exception switch
		{
			RequestCancelledException => ClientNotificationFailureKind.Transient, 
			ServerOfflineException => ClientNotificationFailureKind.Transient, 
			RateLimitedException => ClientNotificationFailureKind.Transient, 
			AuthorizationException when exception is AuthorizationException authorizationException && authorizationException.FailureContext?.StatusCode == HttpStatusCode.BadRequest => ClientNotificationFailureKind.Rejected, 
			AuthorizationException when exception is AuthorizationException authorizationException2 && authorizationException2.FailureContext?.StatusCode == HttpStatusCode.Unauthorized => ClientNotificationFailureKind.Transient, 
			AuthorizationException => ClientNotificationFailureKind.Unexpected, 
			ForbiddenException => ClientNotificationFailureKind.Rejected, 
			ServerRequestException when exception is ServerRequestException { StatusCode: var statusCode } => statusCode switch
			{
				HttpStatusCode.BadRequest => ClientNotificationFailureKind.Rejected, 
				HttpStatusCode.Unauthorized => ClientNotificationFailureKind.Transient, 
				HttpStatusCode.NotFound => ClientNotificationFailureKind.Rejected, 
				>= HttpStatusCode.InternalServerError => ClientNotificationFailureKind.Transient, 
				_ => ClientNotificationFailureKind.Unexpected, 
			}, 
			HttpRequestException => ClientNotificationFailureKind.Transient, 
			IOException => ClientNotificationFailureKind.Transient, 
			TimeoutException => ClientNotificationFailureKind.Transient, 
			OperationCanceledException => ClientNotificationFailureKind.Transient, 
			_ => ClientNotificationFailureKind.Unexpected, 
		};
	}

	/// <summary>
	/// Narrower than Rejected: ForbiddenException and 404 responses are Rejected by Classify but
	/// return false here.
	/// </summary>
	public static bool IsMalformedRequest(Exception exception)
	{
		if (exception is AuthorizationException authorizationException && authorizationException.FailureContext?.StatusCode == HttpStatusCode.BadRequest)
		{
			return true;
		}
		if (exception is ServerRequestException { StatusCode: HttpStatusCode.BadRequest })
		{
			return true;
		}
		return false;
	}
}
