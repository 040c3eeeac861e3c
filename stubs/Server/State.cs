// Stand-in for the service's server: the state it keeps in memory, seeded from the data file; sign-in, tokens, 2FA.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace IxraRia.StandInServer;

/// <summary>What an authorised call runs as.</summary>
public sealed record Session(AuthToken Token, User User, Firm Firm, Membership Membership);

public sealed partial class ServerState
{
    private static readonly TimeSpan OtpLifetime = TimeSpan.FromMinutes(10);
    private const int OtpMaxFailedAttempts = 5;

    private readonly object _gate = new();
    private readonly ILogger _logger;
    private readonly byte[] _signingKey = RandomNumberGenerator.GetBytes(32);
    private readonly Dictionary<string, AuthToken> _tokensById = new();
    private readonly Dictionary<string, (AuthToken Token, DateTime ExpiresAt)> _tokensByAccess = new();
    private readonly Dictionary<(long UserId, string Type), OtpCode> _otpCodes = new();
    private readonly Dictionary<(long UserId, string Type), (DateTime ResendAt, int Count)> _otpRequests = new();
    private readonly Dictionary<string, (long UserId, long FirmId, DateTime ExpiresAt)> _oneTimeTokens = new();
    private long _nextId = 900_000;

    public ServerState(Seed seed, string stateDir, ILogger logger)
    {
        Seed = seed;
        StateDir = stateDir;
        _logger = logger;
        Release = seed.Release;
        Firms = seed.Firms;
        Users = seed.Users;
        Accounts = seed.Accounts;
        Folders = seed.Directories;
        Docs = seed.Documents;
        TaxReturns = seed.TaxReturns;
        Directory.CreateDirectory(stateDir);
        SeedTrees();
    }

    public Seed Seed { get; }
    public string StateDir { get; }
    public Release Release { get; }
    public List<Firm> Firms { get; }
    public List<User> Users { get; }
    public List<Account> Accounts { get; }
    public List<Folder> Folders { get; }
    public List<Doc> Docs { get; }
    public List<TaxReturn> TaxReturns { get; }
    public Dictionary<string, Blob> Blobs { get; } = new();

    /// <summary>Raised (outside the lock) when an account or its tree changes: firm id, account id, event
    /// ("created", "updated", "destroyed", "archived", "restored", "tree_node_changed").</summary>
    public event Action<long, long, string>? AccountChanged;

    private long NewId() => Interlocked.Increment(ref _nextId);

    private static string RandomToken(int bytes = 24) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Every account gets a root ("silos_root") and a folder shared with the client ("client_default")
    /// unless the seed gives it a root; seeded document bytes become blobs.</summary>
    private void SeedTrees()
    {
        foreach (var account in Accounts)
        {
            if (!Folders.Any(f => f.ClientId == account.Id && f.ParentId == null))
            {
                CreateAccountTree(account);
            }
        }

        foreach (var doc in Docs)
        {
            var bytes = doc.ContentBase64 != null ? Convert.FromBase64String(doc.ContentBase64) : Encoding.UTF8.GetBytes(doc.Content ?? "");
            var firmId = Accounts.First(a => a.Id == doc.ClientId).FirmId;
            var blob = NewBlob(firmId, doc.Name, MimeOf(doc.Name), bytes);
            doc.BlobId = blob.SignedId;
            doc.BlobChangedAt = doc.UploadedAt;
            doc.IsESigned = doc.SignatureRequest?.SignatureStatus == "signed";
            doc.Content = null;
            doc.ContentBase64 = null;
        }

        foreach (var taxReturn in TaxReturns)
        {
            Docs.First(d => d.Id == taxReturn.DocumentId).TaxReturnId = taxReturn.Id;
        }

        var maxId = new[] { 0L }
            .Concat(Accounts.Select(a => a.Id)).Concat(Folders.Select(f => f.Id))
            .Concat(Docs.Select(d => d.Id)).Concat(TaxReturns.Select(t => t.Id)).Max();
        _nextId = Math.Max(_nextId, maxId);
    }

    private void CreateAccountTree(Account account)
    {
        var root = new Folder { Id = NewId(), ClientId = account.Id, Name = account.AccountName, Kind = "silos_root", ClientAccessRight = "read" };
        var shared = new Folder { Id = NewId(), ClientId = account.Id, ParentId = root.Id, Name = "Shared with client", Kind = "client_default" };
        var firm = new Folder { Id = NewId(), ClientId = account.Id, ParentId = root.Id, Name = "Firm documents", ClientAccessRight = "forbidden" };
        Folders.AddRange([root, shared, firm]);
    }

    private void Raise(long firmId, long accountId, string change) => AccountChanged?.Invoke(firmId, accountId, change);

    // ---------------------------------------------------------------- sign-in, tokens, 2FA

    /// <summary>POST /v1/authentication_tokens.</summary>
    public JObject SignIn(JObject body, string host, string? userAgent)
    {
        CheckClientVersion(userAgent);
        var user = body["user"] as JObject ?? new JObject();
        lock (_gate)
        {
            var account = FindUserByCredentials(user);
            var firmIdText = (string?)user["firm_id"];
            Membership membership;
            if (string.IsNullOrEmpty(firmIdText))
            {
                if (account.Memberships.Count > 1)
                {
                    throw new ApiError(401, "multiple_firms_error", "The user belongs to several firms: choose one.")
                    {
                        ErrorsKey = "error",
                        Extra = new JObject
                        {
                            ["firms"] = new JArray(account.Memberships.Select(m => FirmById(m.FirmId))
                                .Select(f => new JObject { ["id"] = f.Id, ["name"] = f.Name })),
                        },
                    };
                }

                membership = account.Memberships.First();
            }
            else
            {
                membership = account.Memberships.FirstOrDefault(m => m.FirmId.ToString() == firmIdText)
                             ?? throw new ApiError(401, "login_error", "invalid_login: the user is not in that firm");
            }

            var firm = FirmById(membership.FirmId);
            if (account.TwoFa.Count > 0)
            {
                CheckTwoFa(account, firm, (string?)user["code"], (string?)user["twofa_type"]);
            }

            var sessionSeconds = Math.Clamp((int?)user["session_duration"] ?? 12 * 3600, 60, 30 * 24 * 3600);
            var token = new AuthToken
            {
                Id = NewId().ToString(),
                UserId = account.Id,
                FirmId = firm.Id,
                ExpiresAt = DateTime.UtcNow.AddSeconds(sessionSeconds),
            };
            IssueAccess(token);
            _tokensById[token.Id] = token;
            _logger.LogInformation("Signed in {Email} to firm {Firm} (token {TokenId})", account.Email, firm.Name, token.Id);
            return LoginResponse(token, host);
        }
    }

    /// <summary>PUT /v1/authentication_tokens/refresh.</summary>
    public JObject Refresh(JObject body, string host)
    {
        lock (_gate)
        {
            var tokenId = (string?)body["token_id"] ?? "";
            if (!_tokensById.TryGetValue(tokenId, out var token) || token.Revoked)
                throw new ApiError(401, "token_not_found", "The authentication token is not known.");
            if (token.RefreshToken != (string?)body["refresh_token"])
                throw new ApiError(401, "invalid_token", "The refresh token does not match.");
            if (token.ExpiresAt <= DateTime.UtcNow)
                throw new ApiError(401, "token_expired", "The session has expired.");
            IssueAccess(token);
            return LoginResponse(token, host);
        }
    }

    /// <summary>DELETE /v1/authentication_tokens: the token of the call is revoked.</summary>
    public void Revoke(Session session)
    {
        lock (_gate)
        {
            session.Token.Revoked = true;
            _logger.LogInformation("Signed out {Email} (token {TokenId})", session.User.Email, session.Token.Id);
        }
    }

    /// <summary>Checks the Bearer token of a call; a paused session answers 440 unless the call may run paused.</summary>
    public Session Authorize(string? authorization, bool allowPaused = false)
    {
        const string prefix = "Bearer ";
        if (authorization == null || !authorization.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new ApiError(401, "token_not_found", "No authentication token was sent.");
        var access = authorization[prefix.Length..].Trim();
        lock (_gate)
        {
            if (!_tokensByAccess.TryGetValue(access, out var entry))
                throw new ApiError(401, "invalid_token", "The access token is not valid.");
            var token = entry.Token;
            if (token.Revoked) throw new ApiError(401, "token_not_found", "The authentication token was revoked.");
            if (entry.ExpiresAt <= DateTime.UtcNow || token.ExpiresAt <= DateTime.UtcNow)
                throw new ApiError(401, "token_expired", "The access token has expired.");
            var user = Users.First(u => u.Id == token.UserId);
            if (user.SessionPaused && !allowPaused)
                throw new ApiError(440, "session_paused", "The session is paused.");
            var membership = user.Memberships.First(m => m.FirmId == token.FirmId);
            return new Session(token, user, FirmById(token.FirmId), membership);
        }
    }

    /// <summary>POST /v1/user/sms_auth and /v1/user/email_auth: sends (here: logs) a new code unless the
    /// last one may not be resent yet.</summary>
    public JObject RequestCode(string type, JObject body, string? userAgent)
    {
        CheckClientVersion(userAgent);
        lock (_gate)
        {
            var user = FindUserByCredentials(body);
            var firmId = (string?)body["firm_id"];
            if (!user.Memberships.Any(m => m.FirmId.ToString() == firmId))
                throw new ApiError(401, "login_error", "invalid_login: the user is not in that firm");
            if (!user.TwoFa.Contains(type))
                throw new ApiError(400, $"{type}_2fa_not_enabled", $"The user has no {type} two-factor method.");

            var now = DateTime.UtcNow;
            var key = (user.Id, type);
            _otpRequests.TryGetValue(key, out var requests);
            if (requests.Count >= Seed.OtpMaxRequests && now < requests.ResendAt.AddHours(1))
            {
                throw new ApiError(400, type == "sms" ? "max_count_sms_codes" : "max_attempts", "Too many codes were requested.")
                {
                    Extra = new JObject { ["otp_resend_available_at"] = requests.ResendAt.AddHours(1) },
                };
            }

            if (now >= requests.ResendAt)
            {
                IssueCode(user, type);
                requests = (now.AddSeconds(Seed.OtpResendSeconds), requests.Count + 1);
                _otpRequests[key] = requests;
            }
            else
            {
                _logger.LogInformation("2FA code for {Email} ({Type}) not resent: resend is available at {At:O}", user.Email, type, requests.ResendAt);
            }

            return new JObject
            {
                ["otp_resend_available_at"] = requests.ResendAt,
                ["sms_auth_phone_number"] = type == "sms"
                    ? new JObject { ["masked_phone"] = MaskPhone(user.PhoneNumber), ["count_auth_codes"] = requests.Count }
                    : JValue.CreateNull(),
            };
        }
    }

    /// <summary>The current codes of a user (admin view for tests; the log has the same lines).</summary>
    public JObject Codes(string email)
    {
        lock (_gate)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
                       ?? throw ApiError.NotFound("User");
            var result = new JObject();
            foreach (var ((userId, type), code) in _otpCodes)
                if (userId == user.Id) result[type] = code.Code;
            return result;
        }
    }

    private void CheckTwoFa(User user, Firm firm, string? code, string? type)
    {
        if (string.IsNullOrEmpty(code))
        {
            // Ask for a code: the app's code (or an SMS) when the user has one, else an e-mailed code.
            var needEmail = !user.TwoFa.Contains("auth_app") && !user.TwoFa.Contains("sms");
            var sentType = user.TwoFa.Contains("auth_app") ? "auth_app" : needEmail ? "email" : "sms";
            IssueCode(user, sentType);
            throw new ApiError(401, needEmail ? "need_email_code" : "need_code", "A two-factor code is required.")
            {
                Extra = new JObject
                {
                    ["sms_2fa_enabled"] = user.TwoFa.Contains("sms"),
                    ["firm_id"] = firm.Id,
                    ["support_email"] = firm.SupportEmail,
                },
            };
        }

        type ??= user.TwoFa[0];
        if (!user.TwoFa.Contains(type) || !_otpCodes.TryGetValue((user.Id, type), out var otp))
            throw new ApiError(401, "invalid_code", "The code is not valid.");
        if (otp.ExpiresAt <= DateTime.UtcNow)
            throw new ApiError(401, "code_expired", "The code has expired.");
        if (otp.FailedAttempts >= OtpMaxFailedAttempts)
            throw new ApiError(401, "user_blocked", "Too many wrong codes for this method.");
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(otp.Code), Encoding.ASCII.GetBytes(code.Trim())))
        {
            otp.FailedAttempts++;
            throw new ApiError(401, "invalid_code", "The code is not valid.");
        }

        _otpCodes.Remove((user.Id, type));
    }

    private void IssueCode(User user, string type)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        _otpCodes[(user.Id, type)] = new OtpCode { Code = code, ExpiresAt = DateTime.UtcNow + OtpLifetime };
        _logger.LogWarning("2FA code for {Email} ({Type}): {Code}", user.Email, type, code);
    }

    private static string? MaskPhone(string? phone) =>
        phone == null || phone.Length < 4 ? phone : new string('*', phone.Length - 4) + phone[^4..];

    private User FindUserByCredentials(JObject credentials)
    {
        var googleIdToken = (string?)credentials["google_id_token"];
        User? user;
        if (!string.IsNullOrEmpty(googleIdToken))
        {
            // The Google stand-in's id token is a JWT whose payload names the e-mail; its signature is not checked here.
            var email = ReadJwtClaim(googleIdToken, "email");
            user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            var email = (string?)credentials["email"];
            var password = (string?)credentials["password"];
            user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase) && u.Password == password);
        }

        return user ?? throw new ApiError(401, "login_error", "invalid_login: wrong e-mail or password");
    }

    private static string? ReadJwtClaim(string jwt, string claim)
    {
        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return (string?)JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))[claim];
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>A sign-in from a build older than the release's minimal supported version is refused (406).</summary>
    private void CheckClientVersion(string? userAgent)
    {
        var minimal = Release.MinimalSupportedVersion;
        if (string.IsNullOrEmpty(minimal) || userAgent == null) return;
        var match = Regex.Match(userAgent, @"v\. ?(\d+(?:\.\d+)*)");
        if (match.Success && Version.TryParse(Pad(match.Groups[1].Value), out var client)
                          && Version.TryParse(Pad(minimal), out var min) && client < min)
        {
            throw new ApiError(406, "client_version_blocked", $"This version is no longer supported; the minimal version is {minimal}.");
        }

        static string Pad(string v) => v.Contains('.') ? v : v + ".0";
    }

    /// <summary>A new access token: a JWT (HS256) with the expiry the client reads from its <c>exp</c> claim.</summary>
    private void IssueAccess(AuthToken token)
    {
        token.AccessExpiresAt = DateTime.UtcNow.AddSeconds(Seed.AccessTokenLifetimeSeconds);
        if (token.AccessExpiresAt > token.ExpiresAt) token.AccessExpiresAt = token.ExpiresAt;
        static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var header = B64("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8.ToArray());
        var payload = B64(Encoding.UTF8.GetBytes(new JObject
        {
            ["sub"] = token.UserId.ToString(),
            ["tid"] = token.Id,
            ["firm_id"] = token.FirmId,
            ["iat"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["exp"] = new DateTimeOffset(token.AccessExpiresAt).ToUnixTimeSeconds(),
            ["jti"] = RandomToken(8),
        }.ToString(Newtonsoft.Json.Formatting.None)));
        var signature = B64(HMACSHA256.HashData(_signingKey, Encoding.ASCII.GetBytes(header + "." + payload)));
        token.AccessToken = header + "." + payload + "." + signature;
        token.RefreshToken = RandomToken();
        _tokensByAccess[token.AccessToken] = (token, token.AccessExpiresAt);
    }

    private JObject LoginResponse(AuthToken token, string host)
    {
        var user = Users.First(u => u.Id == token.UserId);
        var membership = user.Memberships.First(m => m.FirmId == token.FirmId);
        var firm = FirmById(token.FirmId);
        return new JObject
        {
            ["host"] = host,
            ["access_token"] = token.AccessToken,
            ["refresh_token"] = token.RefreshToken,
            ["authentication_token"] = new JObject
            {
                ["id"] = token.Id,
                ["expires_at"] = token.ExpiresAt.ToString("O"),
                ["user"] = new JObject
                {
                    ["id"] = user.Id,
                    ["actor_id"] = membership.ActorId,
                    ["actor_type"] = membership.ActorType,
                    ["email"] = user.Email,
                    ["phone_number"] = user.PhoneNumber,
                    ["avatar_content_type"] = null,
                    ["avatar_file_name"] = null,
                    ["avatar_file_size"] = null,
                    ["avatar_updated_at"] = null,
                    ["created_at"] = user.CreatedAt.ToString("O"),
                    ["updated_at"] = user.CreatedAt.ToString("O"),
                    ["deactivated_at"] = null,
                    ["firm"] = new JObject { ["id"] = firm.Id, ["name"] = firm.Name, ["subdomain"] = firm.Subdomain },
                },
            },
        };
    }

    public Firm FirmById(long id) => Firms.First(f => f.Id == id);

    // ---------------------------------------------------------------- session pause

    /// <summary>Admin: pauses every session of the user; the next authorised call answers 440.</summary>
    public void Pause(string email, bool paused)
    {
        lock (_gate)
        {
            var user = Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
                       ?? throw ApiError.NotFound("User");
            user.SessionPaused = paused;
            _logger.LogInformation("Session of {Email} {State}", user.Email, paused ? "paused" : "resumed");
        }
    }

    // ---------------------------------------------------------------- one-time tokens (open in web)

    public string CreateOneTimeToken(Session session)
    {
        lock (_gate)
        {
            var token = RandomToken();
            _oneTimeTokens[token] = (session.User.Id, session.Firm.Id, DateTime.UtcNow.AddMinutes(1));
            return token;
        }
    }

    /// <summary>Consumes a one-time token; null when it is unknown, used or expired.</summary>
    public (User User, Firm Firm)? ConsumeOneTimeToken(string token)
    {
        lock (_gate)
        {
            if (!_oneTimeTokens.Remove(token, out var entry) || entry.ExpiresAt <= DateTime.UtcNow) return null;
            return (Users.First(u => u.Id == entry.UserId), FirmById(entry.FirmId));
        }
    }
}
