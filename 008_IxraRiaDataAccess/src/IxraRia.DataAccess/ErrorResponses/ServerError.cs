/*
 * Gathers the shapes an "errors" key takes in server error bodies: one typed general error, a
 * plain string array, lists of name errors, and multiple general errors. They are separate types,
 * so a body is read into whichever one matches its shape.
 */
using Newtonsoft.Json;
using IxraRia.DataAccess.Api.APIBase;

namespace IxraRia.DataAccess.ErrorResponses;

using BaseData;

internal static class ServerError
{
	internal class Response : BaseJsonServerObject<Response>
	{
		[JsonProperty("errors")]
		public required ResponseError<ResponseGeneralError> Errors { get; init; }
	}

	internal class ErrorListResponse : BaseJsonServerObject<ErrorListResponse>
	{
		[JsonProperty("errors")]
		public required string[] Errors { get; init; }
	}

	internal class NameErrorsResponse : BaseJsonServerObject<NameErrorsResponse>
	{
		[JsonProperty("errors")]
		public required ErrorList Errors { get; init; }

		public override string ToString()
		{
			// Joins the name errors with newlines, so ["taken", "too long"] gives "taken\ntoo
			// long".
			return string.Join("\n", Errors.Descriptions);
		}

		public class ErrorList
		{
			[JsonProperty("name")]
			public required List<string> Descriptions { get; init; }
		}
	}

	internal class MultipleGeneralErrorsResponse : BaseJsonServerObject<MultipleGeneralErrorsResponse>
	{
		[JsonProperty("errors")]
		public required ResponseError<ResponseGeneralErrorMultiple> Errors { get; init; }
	}
}
