/*
 * Rebuilds Windows file tree nodes from JSON in two steps. The IsDocument and IsAccountRoot flags
 * choose the concrete node class, which is built from Path and the injected services. The
 * serializer then fills every other property from the same JSON object. Reading is the only
 * direction this converter supports; WriteJson throws, so serializing nodes must be handled
 * elsewhere.
 */
using Newtonsoft.Json.Linq;
using IxraRia.Core.Domain.Entities;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Drive.Application.FileSystem;
using IxraRia.Drive.Application.FileSystem.FileTree;
using IxraRia.Drive.Application.FileSystem.Versions;
using IxraRia.Drive.Application.Interfaces;
using IxraRia.Drive.Win.Application.FileSystem.Nodes;

namespace IxraRia.Drive.Win.Application.FileSystem
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Win-specific. Reads the <c>IsDocument</c>, <c>IsAccountRoot</c> and <c>Path</c> fields to create the node.
    /// </summary>
    public class WinFileTreeJsonConverter(IDocumentVersionStore versionStore, IBackupService backupService, IAccountRootProvider accountRootProvider) : JsonConverter
    {
        /// <summary>
        /// Each service is checked when the converter is built, so a missing dependency fails at
        /// construction instead of in the middle of deserializing a tree.
        /// </summary>
        private readonly IDocumentVersionStore _versionStore = versionStore ?? throw new ArgumentNullException(nameof(versionStore));
        private readonly IBackupService _backupService = backupService ?? throw new ArgumentNullException(nameof(backupService));
        private readonly IAccountRootProvider _accountRootProvider = accountRootProvider ?? throw new ArgumentNullException(nameof(accountRootProvider));

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            // Accepts IFileNode and every type assignable to it. ReadJson ignores objectType and
            // picks the class from the JSON flags instead.
            return typeof(IFileNode).IsAssignableFrom(objectType);
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            var obj = JObject.Load(reader);
            // A missing flag counts as false, so a JSON object with neither flag becomes a plain
            // directory.
            bool isDocument = obj["IsDocument"]?.ToObject<bool>() ?? false;
            bool isAccountRoot = obj["IsAccountRoot"]?.ToObject<bool>() ?? false;
            IFileNode fileNode;

            // IsDocument is checked first, so an object with both flags true becomes a document
            // node, not an account node.
            if (isDocument)
            {
                var path = obj["Path"]?.ToObject<string>();
                if (path == null)
                {
                    throw new InvalidOperationException("Node does not have a path");
                }

                // LocalId, CreationTime and SignatureRequest start empty. Populate below
                // overwrites them when the JSON has those properties.
                fileNode = new WinDocumentNode((path), _versionStore, _backupService)
                {
                    LocalId = default,
                    CreationTime = default,
                    SignatureRequest = null,
                };
            }
            else if (isAccountRoot)
            {
                var path = obj["Path"]?.ToObject<string>();
                if (path == null)
                {
                    throw new InvalidOperationException("Node does not have a path");
                }

                fileNode = new WinAccountNode(path, _accountRootProvider)
                {
                    LocalId = default,
                    CreationTime = default,
                };
            }
            else
            {
                var path = obj["Path"]?.ToObject<string>();
                if (path == null)
                {
                    throw new InvalidOperationException("Node does not have a path");
                }

                // Any object that is neither a document nor an account root is built as a
                // Default-kind directory.
                fileNode = new WinDirectoryNode(path, DirectoryKind.Default)
                {
                    LocalId = default,
                    CreationTime = default,
                };
            }

            // Copies the remaining matching JSON properties onto the node already constructed.
            // Constructor-only inputs come from the code above, while ordinary properties come
            // from the JSON.
            serializer.Populate(obj.CreateReader(), fileNode);
            return fileNode;
        }

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
