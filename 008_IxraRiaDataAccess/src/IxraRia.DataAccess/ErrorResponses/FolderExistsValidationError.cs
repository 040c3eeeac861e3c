namespace IxraRia.DataAccess.ErrorResponses;

/// <summary>
/// Classifier for the server's
/// <contract>x-reason: validation_error</contract> body that names
/// <contract>name: ["This folder name is already taken. Try another."]</contract>.
///
/// The check is case-sensitive on "name" with the exact message string
/// "This folder name is already taken. Try another."; any other body does not match.
/// </summary>
internal static class FolderExistsValidationError {
    public static bool IsMatched(string response) {
        if (string.IsNullOrEmpty(response)) {
            return false;
        }

        if (!ValidationErrorResponse.TryParse(response, out var parsed)) {
            return false;
        }

        // The reason is checked apart from the validation lookup, so the same name message under
        // another reason is rejected.
        if (parsed.Errors.General.Reason != "validation_error") {
            return false;
        }

        // Exactly one message is required. A list holding this message plus any other does not
        // match.
        return parsed.Errors.Validation.TryGetValue("name", out var messages)
               && messages is [ "This folder name is already taken. Try another." ];
    }
}
