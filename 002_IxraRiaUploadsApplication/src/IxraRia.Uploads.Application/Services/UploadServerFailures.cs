using System.Net;
using System.Net.Http;
using IxraRia.Application.Exceptions;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Translates the exceptions thrown by the LanneTec http server into <see cref="UploadServerFailure"/> values.
/// </summary>
internal static class UploadServerFailures
{
	/// <summary>
	/// The virus scanner blocked the file. LanneTec's http server relies on Cloudflare, so this is effectively fixed.
	/// </summary>
	private const HttpStatusCode VirusScanRejectedStatus = (HttpStatusCode) 418;
	/// <summary>
	/// Cloudflare's timeout status.
	/// </summary>
	private const HttpStatusCode CloudflareTimeoutStatus = (HttpStatusCode) 524;
	/// <summary>
	/// The upper end of the 5xx range treated as transient.
	/// </summary>
	private const HttpStatusCode LastServerErrorStatus = (HttpStatusCode) 599;

	/// <summary>
	/// The failure bucket for a thrown exception. An exception matching no bucket (a cancellation, a local
	/// problem, an unknown server answer) returns null and the caller falls back to its generic handling.
	/// </summary>
	public static UploadServerFailure? Classify(Exception exception)
	{
		// The specific 5xx arms must stay above the range arm. Without them, 504 and 524 would
		// fall into that range and count as Transient rather than CutOff. Non-5xx codes other than
		// 413 and 418 give null.
		return exception switch
		{
			ServerRequestException responseException => responseException.StatusCode switch
			{
				VirusScanRejectedStatus => UploadServerFailure.VirusScanRejected,
				HttpStatusCode.RequestEntityTooLarge => UploadServerFailure.TooLarge,
				CloudflareTimeoutStatus or HttpStatusCode.GatewayTimeout => UploadServerFailure.CutOff,
				>= HttpStatusCode.InternalServerError and <= LastServerErrorStatus => UploadServerFailure.Transient,
				_ => null
			},
			HttpRequestException { HttpRequestError: HttpRequestError.ResponseEnded } => UploadServerFailure.CutOff,
			// The connection is dropped without a response being sent.
			HttpRequestException { InnerException: HttpIOException { HttpRequestError: HttpRequestError.ResponseEnded } }
				=> UploadServerFailure.CutOff,
			_ => null
		};
	}

	/// <summary>
	/// What an exception looked like on the wire, for logging: an HTTP status code, an
	/// <see cref="HttpRequestError"/>, a request cancellation or the exception type name.
	/// </summary>
	public static object DescribeAnswer(Exception exception)
	{
		return exception switch
		{
			ServerRequestException responseException => responseException.StatusCode,
			RequestCancelledException cancellation => DescribeCancellation(cancellation),
			HttpRequestException httpException => httpException.HttpRequestError,
			_ => exception.GetType().Name
		};
	}

	/// <summary>
	/// The <see cref="HttpRequestError"/> of the first <see cref="HttpRequestException"/> in the cause chain, or null.
	/// </summary>
	public static HttpRequestError? FindHttpRequestError(Exception exception)
	{
		// Only the first HttpRequestException in the cause chain counts, however deep it is
		// wrapped, for example under a cancellation.
		for (var current = exception; current != null; current = current.InnerException)
			if (current is HttpRequestException { } httpException)
				return httpException.HttpRequestError;

		return null;
	}

	private static object DescribeCancellation(RequestCancelledException exception)
	{
		var httpError = FindHttpRequestError(exception);
		// Gives the reason alone, or the reason and the error joined by a comma, such as
		// "{Reason}, ResponseEnded".
		return httpError == null ? exception.Reason : $"{exception.Reason}, {httpError}";
	}
}
