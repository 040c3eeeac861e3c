using System.Net;
using System.Security.Cryptography;
using System.Text;
using IxraRia.Common.Extensions;
using IxraRia.DataAccess.Api;
using IxraRia.DataAccess.Interfaces;

namespace IxraRia.DataAccess.Exceptions;

/// <summary>
/// A snapshot of the failing authorization context, captured while the token that produced the
/// failure is still at hand.
///
/// Deliberately narrow: it holds no reference to AccessToken, does not own or clone it, and
/// stores no live AuthorizationInfo graph or client instance. Only already-extracted scalars,
/// the HTTP status code, a request correlation id, and a fingerprint of the access
/// token (never the token itself).
/// </summary>
public sealed class AuthorizationFailureContext {
    /// <summary>
    /// The length of the SHA-256-derived fingerprint carried in place of an access token
    /// (32 bits of the SHA-256 digest as lowercase hex).
    /// </summary>
    private const int FingerprintLength = 8;

    /// <summary>
    /// All inputs may be null. A null authorizationInfo leaves HasAccessToken false and the
    /// fingerprint, expiration and expired state null.
    /// </summary>
    public AuthorizationFailureContext(string? method, string? url, HttpStatusCode? statusCode,
        string? requestId, IAuthorizationInfo? authorizationInfo) {
        Method = method;
        Url = url;
        StatusCode = statusCode;
        RequestId = requestId;
        AuthTokenId = authorizationInfo?.AuthTokenId;
        Domain = authorizationInfo?.Domain;

        // Only the token's fingerprint, expiration and expired state are copied out. The token
        // object itself is not kept.
        var accessToken = authorizationInfo?.AccessToken;
        if (accessToken is not null) {
            HasAccessToken = true;
            AccessTokenFingerprint = Fingerprint(accessToken.Token);
            AccessTokenExpiration = accessToken.ExpirationDate;
            // The expired state is computed once, at capture time. A token without an expiration
            // gets null, so ToString reports it as unknown instead of guessing.
            IsAccessTokenExpired = accessToken.ExpirationDate is null
                ? null
                : accessToken.IsExpiredAfter();
        }
    }

    /// <summary>The access method (verb) of the failing call.</summary>
    public string? Method { get; }

    /// <summary>The request target of the failing call.</summary>
    public string? Url { get; }

    /// <summary>
    /// When null, ToString leaves out the status part.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// The X-RequestId correlation id of the failing response, so a thrown authorization
    /// failure can be tied back to its server-side log entry.
    /// Null when the response (or header) is not available.
    /// </summary>
    public string? RequestId { get; }

    /// <summary>True when an access token was present on the failing authorization context.</summary>
    public bool HasAccessToken { get; }

    /// <summary>
    /// First 8 hex characters of the SHA-256 of the UTF-8 token, lowercased. It is "&lt;empty&gt;"
    /// for a null or empty token, and null when there was no token.
    /// </summary>
    public string? AccessTokenFingerprint { get; }

    /// <summary>
    /// Expiry recorded on the token at the time the failure error context was captured,
    /// NOT a live read of the record post-change.
    /// </summary>
    public DateTime? AccessTokenExpiration { get; }

    /// <summary>
    /// True/false when an expiration is known, null when there is no expiration to evaluate
    /// (no access token, or no recorded expiration) — so the log distinguishes
    /// "expired" from "not expired" from "unknown".
    /// </summary>
    public bool? IsAccessTokenExpired { get; }

    public string? AuthTokenId { get; }
    public string? Domain { get; }

    /// <summary>
    /// Minimal line for diagnostic logs: method/url/status plus whether a usable token was
    /// present and its expiry state. The fingerprint is included only when a token exists,
    /// since without this context a 401 cannot be distinguished from
    /// "no token attached to the request".
    /// </summary>
    public override string ToString() {
        var sb = new StringBuilder()
            .Append(Method ?? "?").Append(' ').Append(Url ?? "?");
        if (StatusCode is not null) {
            // Example: Unauthorized renders as " -> 401 Unauthorized", the numeric code followed
            // by the enum name.
            sb.Append(" -> ").Append((int)StatusCode).Append(' ').Append(StatusCode);
        }
        if (!string.IsNullOrEmpty(RequestId)) {
            sb.Append("; X-RequestId ").Append(RequestId);
        }
        sb.Append("; token ").Append(HasAccessToken ? AccessTokenFingerprint : "<none>");
        // The expiration uses round-trip "O" format with invariant culture, so the log text is the
        // same on any locale.
        if (AccessTokenExpiration is not null) {
            sb.Append(" expires ")
                .Append(AccessTokenExpiration.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture))
                .Append(IsAccessTokenExpired == true ? " (expired)" : " (not expired)");
        } else if (HasAccessToken) {
            sb.Append(" (expiration unknown)");
        }
        // quote each field (not a combined "(a/b)") so the token is distinguishable from
        // the domain by quote pairing instead of just position.
        sb.Append("; authTokenId ").Append(AuthTokenId.Quotes())
           .Append("; domain ").Append(Domain.Quotes());
        return sb.ToString();
    }

    private static string Fingerprint(string? token) {
        // Hashing here (inside the extraction constructor) means the cleartext token never
        // leaves this scope: only the fixed-length hex digest is retained.
        if (string.IsNullOrEmpty(token)) {
            return "<empty>";
        }
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(token));
        // The 64-character hex digest is cut to its first 8 characters (32 bits).
        // Convert.ToHexString yields uppercase, hence the lowercasing.
        return Convert.ToHexString(digest)[..FingerprintLength].ToLowerInvariant();
    }
}
