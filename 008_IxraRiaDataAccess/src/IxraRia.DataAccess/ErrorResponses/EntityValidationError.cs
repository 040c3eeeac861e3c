/*
 * Matches any response text that contains "validation_error" anywhere, without parsing the JSON.
 */
namespace IxraRia.DataAccess.ErrorResponses;

internal class EntityValidationError {
    public static bool IsMatched(string response) => response.Contains("validation_error");
}
