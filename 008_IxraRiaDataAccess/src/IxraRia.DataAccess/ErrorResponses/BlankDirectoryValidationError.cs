namespace IxraRia.DataAccess.ErrorResponses;

/// <summary>
/// Classifier for the server's
/// <contract>x-reason: validation_error</contract> body that names
/// <contract>doc_dir_id: ["Blank directory"]</contract>.
/// </summary>
internal static class BlankDirectoryValidationError {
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

        // The list pattern needs exactly one message, compared case-sensitively. A second message
        // under doc_dir_id, or a missing key, gives no match.
        return parsed.Errors.Validation.TryGetValue("doc_dir_id", out var messages) && messages is [ "Blank directory" ];
    }
}
