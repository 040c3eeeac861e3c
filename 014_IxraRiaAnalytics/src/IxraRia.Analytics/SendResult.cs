/*
 * Classifies an HTTP status: any 2xx is a success, and a failure is retryable only for 408, 429 or
 * any 5xx; for example, 503 gives IsSuccess false and IsRetryable true.
 */
using System.Net;

namespace IxraRia.Analytics;

internal readonly record struct SendResult(HttpStatusCode StatusCode,
                                           bool IsSuccess, bool IsRetryable) {
  internal static SendResult FromStatusCode(HttpStatusCode statusCode) {
    int statusCodeValue = (int)statusCode;
    bool isSuccess = statusCodeValue is >= 200 and <= 299;
    bool isRetryable = !isSuccess
        && (statusCode is HttpStatusCode.TooManyRequests
                       or HttpStatusCode.RequestTimeout
            || statusCodeValue is >= 500 and <= 599);
    return new(statusCode, isSuccess, isRetryable);
  }
}
