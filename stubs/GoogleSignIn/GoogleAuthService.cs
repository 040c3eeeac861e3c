// Stand-in for Google sign-in: the browser flow against Google that yields the user's Google ID token. Google
// cannot be reached here, so the token is made locally for the e-mail named by the IXRARIA_GOOGLE_SIGNIN_EMAIL
// environment variable: an unsigned JWT whose payload names the e-mail, which the stand-in server reads.
// Without that variable, Google sign-in reports that it is not available.
using System.Text;
using System.Text.Json;

namespace IxraRia.Application.Services;

public static class GoogleAuthService
{
    public const string EmailVariable = "IXRARIA_GOOGLE_SIGNIN_EMAIL";

    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private static readonly object CacheLock = new();
    private static string? _cachedIdToken;

    /// <summary>The Google ID token of the signed-in Google user; the last one is reused until it is removed.</summary>
    public static Task<string> GetIdTokenAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (CacheLock)
        {
            if (_cachedIdToken != null)
            {
                return Task.FromResult(_cachedIdToken);
            }

            var email = Environment.GetEnvironmentVariable(EmailVariable);
            if (string.IsNullOrWhiteSpace(email))
            {
                throw new InvalidOperationException(
                    $"Google sign-in is not available: no Google account is set ({EmailVariable}).");
            }

            _cachedIdToken = CreateIdToken(email.Trim());
            return Task.FromResult(_cachedIdToken);
        }
    }

    /// <summary>Forgets the cached token, so the next Google sign-in asks again.</summary>
    public static void RemoveCachedTokenInfo()
    {
        lock (CacheLock)
        {
            _cachedIdToken = null;
        }
    }

    private static string CreateIdToken(string email)
    {
        var now = DateTimeOffset.UtcNow;
        var header = JsonSerializer.Serialize(new Dictionary<string, object> { ["alg"] = "none", ["typ"] = "JWT" });
        var payload = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["iss"] = "accounts.google.com",
            ["email"] = email,
            ["email_verified"] = true,
            ["iat"] = now.ToUnixTimeSeconds(),
            ["exp"] = now.Add(TokenLifetime).ToUnixTimeSeconds(),
        });
        return $"{Base64Url(header)}.{Base64Url(payload)}.";
    }

    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
