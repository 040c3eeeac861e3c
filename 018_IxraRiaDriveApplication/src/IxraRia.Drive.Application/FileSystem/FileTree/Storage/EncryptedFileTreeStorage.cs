using System.Security.Cryptography;
using IxraRia.Common.Crypto;
using IxraRia.Common.IO;
using IxraRia.Common.Logging;
using Newtonsoft.Json;

namespace IxraRia.Drive.Application.FileSystem.FileTree;

/// <summary>
/// Keeps the file tree's snapshot in one encrypted file, the snapshot before it in a backup beside it. The file holds
/// <c>{ "Version": scheme, "Data": { path: node } }</c>; a file written under another scheme is handed to the
/// <see cref="IDataSchemeMismatchObserver"/> and the tree starts empty.
/// </summary>
public sealed class EncryptedFileTreeStorage : IFileTreeStorage
{
    private const string Password = "FileTree";
    private const int DataSchemeVersion = 9;
    private const string PreviousGenerationSuffix = ".bak";

    private readonly JsonConverter _jsonConverter;
    private readonly IDataSchemeMismatchObserver? _schemeMismatchObserver;
    private readonly ILogger _logger = LogManager.GetLogger();

    public EncryptedFileTreeStorage(string filePath, JsonConverter jsonConverter,
        IDataSchemeMismatchObserver? schemeMismatchObserver = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        ArgumentNullException.ThrowIfNull(jsonConverter);
        FilePath = filePath;
        _jsonConverter = jsonConverter;
        _schemeMismatchObserver = schemeMismatchObserver;
    }

    public string FilePath { get; }

    /// <summary>
    /// The decrypted JSON of a tree file, or <c>null</c> when there is none or it cannot be decrypted.
    /// </summary>
    public static string? ReadRawJson(string filePath)
    {
        if (!File.Exists(filePath))
            return null;

        try
        {
            return TextFileEncryptor.DecryptFromFile(filePath, Password);
        }
        catch (Exception ex) when (ex is CryptographicException or IOException or FormatException)
        {
            LogManager.GetLogger().Warn(ex, "Tree file cannot be decrypted", filePath);
            return null;
        }
    }

    public PersistedFileTree Read()
    {
        if (!File.Exists(FilePath))
            return new PersistedFileTree(NewNodes(), IsPreviousGeneration: false);

        try
        {
            return new PersistedFileTree(ReadNodes(FilePath), IsPreviousGeneration: false);
        }
        catch (Exception ex) when (File.Exists(FilePath + PreviousGenerationSuffix))
        {
            _logger.Error(ex, "Tree file cannot be read, reading the snapshot before it", FilePath);
            return new PersistedFileTree(ReadNodes(FilePath + PreviousGenerationSuffix), IsPreviousGeneration: true);
        }
    }

    public void Write(Dictionary<string, IFileNode> nodes)
    {
        var json = JsonConvert.SerializeObject(new StoredTree { Version = DataSchemeVersion, Data = nodes });
        var encrypted = new AesTextCipher(Password).Encrypt(json);
        AtomicFile.WriteAllBytes(FilePath, encrypted, FilePath + PreviousGenerationSuffix);
    }

    private Dictionary<string, IFileNode> ReadNodes(string filePath)
    {
        var json = TextFileEncryptor.DecryptFromFile(filePath, Password);
        var version = JsonConvert.DeserializeObject<StoredVersion>(json)?.Version;
        if (version != DataSchemeVersion)
        {
            _logger.Warn("Tree file was written under another scheme, the tree is rebuilt", filePath, version, DataSchemeVersion);
            _schemeMismatchObserver?.OnSchemeMismatch(json, version);
            return NewNodes();
        }

        var settings = new JsonSerializerSettings { Converters = { _jsonConverter } };
        var stored = JsonConvert.DeserializeObject<StoredTree>(json, settings);
        var nodes = NewNodes();
        foreach (var (path, node) in stored?.Data ?? [])
        {
            if (node is not null)
                nodes[path] = node;
        }

        return nodes;
    }

    private static Dictionary<string, IFileNode> NewNodes() => new(StringComparer.OrdinalIgnoreCase);

    private sealed class StoredVersion
    {
        public int? Version { get; set; }
    }

    private sealed class StoredTree
    {
        public int? Version { get; set; }

        public Dictionary<string, IFileNode>? Data { get; set; }
    }
}
