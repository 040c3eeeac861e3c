/*
 * Checks a stored upload before it is accepted: the file must exist, then its name and size go to
 * the domain validator. A failure is returned as an error code string.
 */
using IxraRia.Core.Domain.Services.Uploads;

namespace IxraRia.Uploads.Application.Services;

/// <summary>
/// Service for validating uploaded files
/// </summary>
public class UploadValidationService
{
    private readonly FileUploadValidator _validator = new();

		public bool ValidateFile(string filePath, string originalFileName, out string errorCode)
		{
			errorCode = string.Empty;

			if (!File.Exists(filePath))
			{
				errorCode = "FILE_NOT_FOUND";
				return false;
			}

		    // The size comes from the file at filePath, while the name checked is
		    // originalFileName.
		    var fileInfo = new FileInfo(filePath);
		    var fileSize = fileInfo.Length;

        // Validate file
        var validationResult = _validator.Validate(originalFileName, fileSize);

        if (!validationResult.IsValid)
        {
            // The validator's error type is mapped to a code; on success errorCode stays empty.
            errorCode = UploadErrorCodes.FromErrorType(validationResult.ErrorType);
            return false;
        }

        return true;
    }
}
