/*
 * Builds the JSON body for creating a directory. New puts the parent id, the name and an optional
 * access right into a DirectoryToCreate and nests it under the "directory" key of the request
 * object.
 */
using IxraRia.DataAccess.Api.APIBase;
using Newtonsoft.Json;

namespace IxraRia.DataAccess.Api.Directories;

internal class CreateDirectoryRequest : BaseJsonServerObject<CreateDirectoryRequest>
{
    [JsonProperty("directory")]
    public required DirectoryToCreate Directory { get; init; }

    public static CreateDirectoryRequest New(long parentId, string name, string clientAccessRight = null)
    {
        var dir = new DirectoryToCreate
        {
            ParentId = parentId,
            Name = name
        };
        // A null or empty access right leaves ClientAccessRight null instead of setting it to an
        // empty string.
        if (!string.IsNullOrEmpty(clientAccessRight))
        {
            dir.ClientAccessRight = clientAccessRight;
        }
        return new CreateDirectoryRequest
        {
            Directory = dir
        };
    }

    /// <summary>
    /// Name and ParentId are fixed at construction. ClientAccessRight has a setter so that New can
    /// assign it afterwards.
    /// </summary>
    public class DirectoryToCreate
    {
        [JsonProperty("name")]
        public required string Name { get; init; }
        [JsonProperty("parent_id")]
        public required long ParentId { get; init; }
        [JsonProperty("client_access_right")]
        public string? ClientAccessRight { get; set; }
    }
}
