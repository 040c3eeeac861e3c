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

	internal class Response2 : BaseJsonServerObject<Response2>
	{
		[JsonProperty("errors")]
		public required string[] Errors { get; init; }
	}

	internal class Response3 : BaseJsonServerObject<Response3>
	{
		[JsonProperty("errors")]
		public required ErrorList Errors { get; init; }

		public override string ToString()
		{
			return string.Join("\n", Errors.Descriptions);
		}

		public class ErrorList
		{
			[JsonProperty("name")]
			public required List<string> Descriptions { get; init; }
		}
	}

	internal class Response4 : BaseJsonServerObject<Response4>
	{
		[JsonProperty("errors")]
		public required ResponseError<ResponseGeneralErrorMultiple> Errors { get; init; }
	}
}
