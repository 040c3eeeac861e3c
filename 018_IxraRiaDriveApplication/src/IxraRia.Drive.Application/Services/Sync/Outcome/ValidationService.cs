/*
 * Checks a document node's name and size with FileUploadValidator. On failure it marks the node
 * with a validation error and the matching upload error code, and reports the error type to the
 * caller.
 */
using IxraRia.Common.Extensions;
using IxraRia.Common.Logging;
using IxraRia.Core.Domain.Services.Uploads;
using IxraRia.Drive.Application.FileSystem.FileTree;

namespace IxraRia.Drive.Application.Services.Sync.Outcome
{
    public class ValidationService
    {
        private readonly ILogger _logger = LogManager.GetLogger();
        private readonly FileUploadValidator _validator = new();

        public bool Validate(DocumentNode documentNode)
        {
            return Validate(documentNode, out _);
        }

        public bool Validate(DocumentNode documentNode, out FileUploadValidator.ValidationErrorType errorType)
        {
            var validationResult = _validator.Validate(documentNode.Name, documentNode.Size);

            errorType = validationResult.ErrorType;

            if (!validationResult.IsValid)
            {
                var errorCode = UploadErrorCodes.FromErrorType(validationResult.ErrorType);

                // Combined with |= so other content state flags are kept. A node that passes is
                // left unchanged, so an earlier error is not cleared.
                documentNode.ContentState |= ContentSyncStates.ValidationError;
                documentNode.Error = errorCode;

                return false;
            }

            return true;
        }
    }
}
