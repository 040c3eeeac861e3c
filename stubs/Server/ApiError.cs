// Stand-in for the service's server: error answers in the shapes the client's ErrorResponses classes read.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

/// <summary>
/// An error answer: <c>{"errors":{"general":{"reason","message"},"validation":{…}}, …extra}</c>
/// (<c>"error"</c> in place of <c>"errors"</c> where the client reads that key, as for multiple_firms_error).
/// </summary>
public sealed class ApiError(int status, string reason, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Reason { get; } = reason;
    public JObject? Validation { get; init; }
    public JObject? Extra { get; init; }
    public string ErrorsKey { get; init; } = "errors";

    public static ApiError NotFound(string what) => new(404, "not_found", $"{what} not found");

    public static ApiError Forbidden(string message) => new(403, "forbidden", message);

    /// <summary>422 validation_error with one field's messages.</summary>
    public static ApiError Invalid(string field, params string[] messages) =>
        new(422, "validation_error", string.Join("; ", messages)) { Validation = new JObject { [field] = new JArray(messages) } };

    public JObject ToJson()
    {
        var errors = new JObject { ["general"] = new JObject { ["reason"] = Reason, ["message"] = Message } };
        if (Validation != null) errors["validation"] = Validation;
        var body = new JObject { [ErrorsKey] = errors };
        if (Extra != null) body.Merge(Extra);
        return body;
    }
}

public static class Json
{
    public static IResult Result(JToken body, int status = 200) =>
        Results.Content(body.ToString(Formatting.None), "application/json; charset=utf-8", Encoding.UTF8, status);

    public static async Task<JObject> ReadBody(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JObject();
        try
        {
            return JObject.Parse(text);
        }
        catch (JsonException e)
        {
            throw new ApiError(400, "bad_request", "The body is not a JSON object: " + e.Message);
        }
    }
}
