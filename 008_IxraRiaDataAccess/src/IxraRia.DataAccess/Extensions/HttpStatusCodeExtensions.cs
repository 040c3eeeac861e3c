/*
 * Extension helpers that classify an HttpStatusCode by numeric range or by exact value.
 */
using System.Net;

namespace IxraRia.DataAccess.Extensions;

public static class HttpStatusCodeExtensions
{
    public static bool IsInRange(this HttpStatusCode statusCode, int rangeMin, int rangeMax)
    {
        // Both bounds are inclusive. The comparison uses the enum's underlying values, so codes
        // with no named member, such as 599, still match.
        return statusCode >= (HttpStatusCode)rangeMin && statusCode <= (HttpStatusCode)rangeMax;
    }

    public static bool IsServerError(this HttpStatusCode statusCode) => IsInRange(statusCode, 500, 599);

    public static bool IsUnprocessableEntity(this HttpStatusCode statusCode) => statusCode == HttpStatusCode.UnprocessableEntity;
}
