/*
 * Holds a file's permission flags plus explanatory text, serialized with Newtonsoft.Json under
 * camelCase names. IsAllowed is how callers test a permission.
 */
using Newtonsoft.Json;

namespace IxraRia.Core.Domain.ValueObjects
{
    public class FilePolicy
    {
        [JsonProperty("canCancelSignatureRequestDescription")]
        public string CanCancelSignatureRequestDescription { get; set; }

        [JsonProperty("canDestroyDescription")]
        public string CanDestroyDescription { get; set; } = string.Empty;

        [JsonProperty("canMoveDescription")]
        public string CanMoveDescription { get; set; } = string.Empty;

        [JsonProperty("permissions")]
        public FilePermissions Permissions { get; set; }

        /// <summary>
        /// HasFlag requires every bit in the argument to be set, so passing a combination succeeds
        /// only if all of those permissions are granted.
        /// </summary>
        public bool IsAllowed(FilePermissions permissions)
        {
            return Permissions.HasFlag(permissions);
        }
    }
}
