using Newtonsoft.Json;
using IxraRia.DataAccess.Exceptions;

namespace IxraRia.DataAccess.Api.APIBase;

/// <summary>
/// The JSON form of the server's requests and responses (Newtonsoft, names from the <c>JsonProperty</c> attributes).
/// </summary>
public static class ApiSerializer
{
    // Unset members are left out of a request: a PATCH carries only what it changes.
    private static readonly JsonSerializerSettings WriteSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore
    };

    // Date strings stay strings where the DTO declares a string; typed dates are still parsed.
    private static readonly JsonSerializerSettings ReadSettings = new()
    {
        DateParseHandling = DateParseHandling.None
    };

    /// <summary>The object read from a response body; a body that is no JSON of that shape throws <see cref="ServerRequestException"/>.</summary>
    public static T FromJson<T>(string json)
    {
        T? result;
        try
        {
            result = JsonConvert.DeserializeObject<T>(json, ReadSettings);
        }
        catch (JsonException ex)
        {
            throw new ServerRequestException($"Unexpected server response for {typeof(T).Name}.", ex);
        }

        return result ?? throw new ServerRequestException($"Empty server response for {typeof(T).Name}.");
    }

    /// <summary>The request body of <paramref name="value"/>.</summary>
    public static string ToJson(this object value)
    {
        return JsonConvert.SerializeObject(value, WriteSettings);
    }
}
