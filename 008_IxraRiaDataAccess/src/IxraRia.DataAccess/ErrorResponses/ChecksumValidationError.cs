/*
 * Models an error body whose "errors" object may hold general error data and validation data. It
 * reports whether the body signals a checksum mismatch.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;
using IxraRia.DataAccess.ErrorResponses.BaseData;

namespace IxraRia.DataAccess.ErrorResponses;

internal static class ChecksumValidationError
{
	internal class Response : BaseJsonServerObject<Response>
	{
		[JsonProperty("errors")]
		public ChecksumValidationErrorData ErrorData { get; init; }

		/// <summary>
		/// Yields false when errors, validation or checksum_mismatch is missing, or when
		/// checksum_mismatch is an empty string.
		/// </summary>
		public bool IsChecksumMismatch => ErrorData?.IsChecksumMismatch ?? false;
	}

	internal class ChecksumValidationErrorData
	{
		[JsonProperty("general")]
		public ResponseGeneralError General { get; init; }

		[JsonProperty("validation")]
		public ValidationData Validation { get; init; }

		public bool IsChecksumMismatch => !string.IsNullOrEmpty(Validation?.ChecksumMismatch);
	}

	internal class ValidationData
	{
		[JsonProperty("checksum_mismatch")]
		public string ChecksumMismatch { get; init; }
	}
}
