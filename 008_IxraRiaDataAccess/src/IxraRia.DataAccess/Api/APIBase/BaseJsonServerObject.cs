using System.Diagnostics.CodeAnalysis;

namespace IxraRia.DataAccess.Api.APIBase;

/// <summary>
/// A request or response body of the server's API; <typeparamref name="T"/> is the type its body is read as.
/// </summary>
public abstract class BaseJsonServerObject<T>
{
    public static T FromJson(string json) => ApiSerializer.FromJson<T>(json);

    public static bool TryParse(string json, [NotNullWhen(true)] out T? result)
    {
        try
        {
            result = FromJson(json);
            return true;
        }
        catch (Exception)
        {
            result = default;
            return false;
        }
    }

    public string ToJson() => ApiSerializer.ToJson(this);
}
