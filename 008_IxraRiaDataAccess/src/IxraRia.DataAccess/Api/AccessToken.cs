/*
 * Wraps a raw bearer token and reads its expiry once, at construction, by parsing it as a JWT.
 * IsExpiredAfter compares that expiry with the current UTC time, and tokens with no readable
 * expiry never count as expired.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using IxraRia.Common.Extensions;

namespace IxraRia.DataAccess.Api;

public class AccessToken
{
    public AccessToken(string accessToken)
    {
        Token = accessToken;
        // Token must be assigned first because the expiry is parsed from it.
        CalculateExpirationDate();
    }

    public DateTime? ExpirationDate { get; private set; }

    public string Token { get; init; }

    public override string ToString()
    {
        return "AccessToken { ExpirationDate:" + ((object)ExpirationDate).Quotes() + " }";
    }

    public bool IsExpiredAfter(int timeoutSeconds = 30)
    {
        if (ExpirationDate != null)
        {
            var now = DateTime.Now.ToUniversalTime();
            // Example: with 20 seconds left and the default 30, this returns true; a past expiry
            // gives a negative value and also returns true.
            var totalSeconds = (ExpirationDate.Value - now).TotalSeconds;

            if (totalSeconds < timeoutSeconds)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsExpiredAfter(TimeSpan timeout)
    {
        // The cast truncates, so 1.9 seconds becomes 1.
        return IsExpiredAfter((int)timeout.TotalSeconds);
    }

    private void CalculateExpirationDate()
    {
        var handler = new JwtSecurityTokenHandler();

        if (handler.CanReadToken(Token))
        {
            var jwt = handler.ReadJwtToken(Token);
            var dateString = jwt.Claims.FirstOrDefault(c => c.Type == "exp")?.Value;

            if (dateString != null)
            {
                // ValidTo is in UTC, which matches the UTC "now" used in IsExpiredAfter.
                ExpirationDate = jwt.ValidTo;
            }
        }
    }
}
