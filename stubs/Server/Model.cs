// Stand-in for the service's server: the records it keeps (seeded from seed.json, then changed by the calls).
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace IxraRia.StandInServer;

public sealed class Firm
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    // Empty here: the client leaves an empty subdomain out of its URLs (*.localhost does not resolve on this machine).
    public string Subdomain { get; set; } = "";
    public string OwnerFullName { get; set; } = "";
    public string SupportEmail { get; set; } = "";
    public bool IsStripeConnected { get; set; }
    public string? PaymentsProvider { get; set; }
    public DateTimeOffset TrialExpiresAt { get; set; }
    public string? TrialType { get; set; }
    public Subscription? Subscription { get; set; }
    public Dictionary<string, bool> FeatureFlags { get; set; } = new();
}

public sealed class Subscription
{
    public string Status { get; set; } = "active";
    public string Type { get; set; } = "yearly";
    public DateTimeOffset ExpiresAt { get; set; }
}

public sealed class User
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? PhoneNumber { get; set; }
    /// <summary>2FA methods: "auth_app", "sms", "email"; empty for none.</summary>
    public List<string> TwoFa { get; set; } = new();
    public List<Membership> Memberships { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public bool SessionPaused { get; set; }
}

public sealed class Membership
{
    public long FirmId { get; set; }
    public long ActorId { get; set; }
    public string ActorType { get; set; } = "employee";
    public bool CanCreateDocument { get; set; } = true;
    public bool CanCreateDirectory { get; set; } = true;
}

public sealed class Account
{
    public long Id { get; set; }
    public long FirmId { get; set; }
    public string Code { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string AccountType { get; set; } = "individual";
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? CompanyName { get; set; }
    public string Status { get; set; } = "active";
    public string? Email { get; set; }
    public bool Archived { get; set; }
    public DateTime? ArchivedAt { get; set; }
    public List<int> TaxYears { get; set; } = new();
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime TreeNodesUpdatedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public DateTime? DeletedAt { get; set; }
}

public sealed class Folder
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public long? ParentId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>"silos_root" for the account's root, "client_default" for the folder shared with the client, else null.</summary>
    public string? Kind { get; set; }
    public string ClientAccessRight { get; set; } = "read_write";
    public bool IsSealed { get; set; }
    public bool LinkedWithOrganizers { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public DateTime? DeletedAt { get; set; }
}

public sealed class Doc
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public long DocDirId { get; set; }
    public string Name { get; set; } = "";
    public string? Notes { get; set; }
    /// <summary>Seed only: the document's bytes as text (or base64 in ContentBase64).</summary>
    public string? Content { get; set; }
    public string? ContentBase64 { get; set; }
    /// <summary>Locked by a signature request: no rename, update, move or delete.</summary>
    public bool IsLocked { get; set; }
    public SignatureRequestState? SignatureRequest { get; set; }
    public string NotificationState { get; set; } = "quiet";
    public bool SeenByReceiver { get; set; }
    public long CreatorActorId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public string BlobId { get; set; } = "";
    [JsonIgnore] public DateTime BlobChangedAt { get; set; } = DateTime.UtcNow;
    [JsonIgnore] public DateTime? DeletedAt { get; set; }
    [JsonIgnore] public long? TaxReturnId { get; set; }
    [JsonIgnore] public bool IsESigned { get; set; }
}

public sealed class SignatureRequestState
{
    public string State { get; set; } = "completed";
    public string SignatureStatus { get; set; } = "signed";
    public string Kind { get; set; } = "esign";
    public bool KbaRequired { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class TaxReturn
{
    public long Id { get; set; }
    public long ClientId { get; set; }
    public long DocumentId { get; set; }
    public string PreparationState { get; set; } = "draft";
}

public sealed class Country
{
    public string IsoCode { get; set; } = "";
    public string Name { get; set; } = "";
    public int Popularity { get; set; }
}

public sealed class Blob
{
    public string SignedId { get; set; } = "";
    public long FirmId { get; set; }
    public string Filename { get; set; } = "";
    public string ContentType { get; set; } = "application/octet-stream";
    public byte[]? Data { get; set; }
    /// <summary>MD5 of the bytes, base64 (as the v3 create call declares it).</summary>
    public string? Checksum { get; set; }
    public long? DeclaredByteSize { get; set; }
    public string Status { get; set; } = "uploading";
    public bool IsESigned { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

public sealed class AuthToken
{
    public string Id { get; set; } = "";
    public long UserId { get; set; }
    public long FirmId { get; set; }
    public string AccessToken { get; set; } = "";
    public DateTime AccessExpiresAt { get; set; }
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public bool Revoked { get; set; }
}

public sealed class OtpCode
{
    public string Code { get; set; } = "";
    public DateTime ExpiresAt { get; set; }
    public int FailedAttempts { get; set; }
}

public sealed class Release
{
    public string Version { get; set; } = "1.0.0";
    public string MinimalSupportedVersion { get; set; } = "";
    public string InstallerX64Path { get; set; } = "";
    public string InstallerArm64Path { get; set; } = "";
    public string InstallerText { get; set; } = "";
}

/// <summary>The seed file as it is written (snake_case names).</summary>
public sealed class Seed
{
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int StorageUrlLifetimeSeconds { get; set; } = 600;
    public int OtpResendSeconds { get; set; } = 60;
    public int OtpMaxRequests { get; set; } = 5;
    public int CablePingSeconds { get; set; } = 10;
    public string GeoCountryCode { get; set; } = "US";
    public Dictionary<string, bool> FeatureFlags { get; set; } = new();
    public Release Release { get; set; } = new();
    public Newtonsoft.Json.Linq.JObject RemoteConfig { get; set; } = new();
    public List<Country> Countries { get; set; } = new();
    public List<Firm> Firms { get; set; } = new();
    public List<User> Users { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();
    public List<Folder> Directories { get; set; } = new();
    public List<Doc> Documents { get; set; } = new();
    public List<TaxReturn> TaxReturns { get; set; } = new();

    public static readonly JsonSerializerSettings Settings = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() },
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    public static Seed Load(string path) =>
        JsonConvert.DeserializeObject<Seed>(File.ReadAllText(path), Settings)
        ?? throw new InvalidDataException($"Seed file '{path}' is empty.");
}
