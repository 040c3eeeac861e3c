/*
 * Folder node serialized with Newtonsoft.Json under camelCase property names, carrying its parent
 * link, owning account, policy, client access and child counts.
 */
using IxraRia.Common.Extensions;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;
using Newtonsoft.Json;
using System.ComponentModel;

namespace IxraRia.Core.Domain.Entities;


[Localizable(false)]
public class Directory : IHasId, IDirectory, IFile, IHasDirectoryKind, IHasFilePolicy
{
    [JsonProperty("id")]
    public required long Id { get; set; }

    /// <summary>
    /// Nullable, so a directory without a parent can be represented.
    /// </summary>
    [JsonProperty("parentId")]
    public required long? ParentId { get; set; }

    [JsonProperty("accountId")]
    public required long AccountId { get; set; }

    [JsonProperty("name")]
    public required string Name { get; set; }

    [JsonProperty("kind")]
    public DirectoryKind Kind { get; set; }

    [JsonProperty("policy")]
    public FilePolicy Policy { get; set; }

    [JsonProperty("directoryClientAccess")]
    public FolderClientAccess? DirectoryClientAccess { get; set; }

    [JsonProperty("isSealed")]
    public bool IsSealed { get; set; }

    [JsonProperty("directoriesCount")]
    public int DirectoriesCount { get; set; }

    [JsonProperty("documentsCount")]
    public int DocumentsCount { get; set; }

    /// <summary>
    /// Ids along the path to this directory; not initialized, so it is null unless set or
    /// deserialized.
    /// </summary>
    [JsonProperty("pathIds")]
    public long[] PathIds { get; set; }

    /// <summary>
    /// Has no JsonProperty attribute, so Newtonsoft uses the member name itself.
    /// </summary>
    public bool? IsLinkedWithOrganizers { get; set; }

    public override string ToString() => $"Name: {this.Name.Quotes()} Id: {this.Id}, ParentId: {this.ParentId}, AccountId:{this.AccountId}";
}
