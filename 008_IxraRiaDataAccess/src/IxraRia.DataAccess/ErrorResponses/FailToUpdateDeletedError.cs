/*
 * Recognizes a response body whose parsed general error has the reason
 * "fail_to_update_deleted_document".
 */
namespace IxraRia.DataAccess.ErrorResponses;

/// <summary>
/// Classifier for the server's
/// <contract>x-reason: fail_to_update_deleted_document</contract> body.
/// </summary>
internal static class FailToUpdateDeletedError {
    public static bool IsMatched(string response) {
        // A null or empty body cannot carry a reason, so it never matches.
        if (string.IsNullOrEmpty(response)) {
            return false;
        }

        // An unparsable body gives false, and the reason check is an ordinal, case-sensitive
        // equality.
        return GeneralErrorResponse.TryParse(response, out var parsed)
               && parsed.Errors.General.Reason == "fail_to_update_deleted_document";
    }
}
