/*
 * Checks an offline permit for one user at a time the caller supplies; argument or JSON errors
 * give false instead of an exception.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace DORVIDEX.ApiClient;

public static class OfflineAdmission
{
    public static async Task<bool> Validate(string permit, string keys, string issuer, string user, DateTimeOffset now, DateTimeOffset lastSeen)
    {
        // A clock more than five minutes behind lastSeen fails: with lastSeen at 12:00, now 11:56
        // passes but now 11:54 is rejected.
        if (now < lastSeen.AddMinutes(-5)) return false;
        try
        {
            // The custom lifetime check uses the passed now instead of the system clock and
            // requires both nbf and exp.
            var result = await new JsonWebTokenHandler().ValidateTokenAsync(permit, new()
            {
                ValidIssuer = issuer,
                ValidAudience = "dorvidex-desktop-offline",
                IssuerSigningKeys = new JsonWebKeySet(keys).GetSigningKeys(),
                RequireSignedTokens = true,
                ValidAlgorithms = ["RS256"],
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero,
                LifetimeValidator = (notBefore, expires, _, _) => notBefore is not null && expires is not null && notBefore.Value <= now.UtcDateTime && expires.Value > now.UtcDateTime
            });
            // The token's sub claim must equal the given user.
            return result.IsValid && result.ClaimsIdentity.FindFirst("sub")?.Value == user;
        }
        catch (Exception error) when (error is ArgumentException or System.Text.Json.JsonException) { return false; }
    }
}
