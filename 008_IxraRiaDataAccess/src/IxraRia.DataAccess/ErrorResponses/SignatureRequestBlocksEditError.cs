namespace IxraRia.DataAccess.ErrorResponses;

/// <summary>
/// Classifier for the server's
/// <contract>x-reason: validation_error</contract> body that names
/// <contract>base: ["Unable to update document with signature request"]</contract>.
/// </summary>
internal static class SignatureRequestBlocksEditError {
    /// <summary>
    /// Compared exactly and case-sensitively through the list pattern below.
    /// </summary>
    private const string ExpectedMessage = "Unable to update document with signature request";

    public static bool IsMatched(string response) {
        if (string.IsNullOrEmpty(response)) {
            return false;
        }

        if (!ValidationErrorResponse.TryParse(response, out var parsed)) {
            return false;
        }

        if (parsed.Errors.General.Reason != "validation_error") {
            return false;
        }

        // Only a single-element list under base matches. Extra messages, or the message under
        // another key, fail.
        return parsed.Errors.Validation.TryGetValue("base", out var messages) && messages is [ ExpectedMessage ];
    }
}
