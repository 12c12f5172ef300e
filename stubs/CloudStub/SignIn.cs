// Stands in for the product's sign-in service: a plain OpenID Connect provider (discovery, keys,
// authorization code with PKCE to a loopback redirect, token, refresh token) that signs in the
// stand-in's one account without a login form.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CloudStub;

public static class SignIn
{
    private sealed record Code(string Client, string Redirect, string Challenge, string? Nonce, string Scope, DateTimeOffset Expires);

    public static string Issuer(HttpContext context) => "https://" + context.Request.Host;

    public static void Map(WebApplication app, Cloud cloud)
    {
        var codes = new ConcurrentDictionary<string, Code>();
        app.MapGet("/.well-known/openid-configuration", (HttpContext c) => Results.Json(new Dictionary<string, object>
        {
            ["issuer"] = Issuer(c), ["authorization_endpoint"] = Issuer(c) + "/connect/authorize",
            ["token_endpoint"] = Issuer(c) + "/connect/token", ["jwks_uri"] = Issuer(c) + "/.well-known/jwks",
            ["response_types_supported"] = new[] { "code" }, ["subject_types_supported"] = new[] { "public" },
            ["id_token_signing_alg_values_supported"] = new[] { "RS256" }, ["code_challenge_methods_supported"] = new[] { "S256" },
            ["scopes_supported"] = new[] { "openid", "profile", "offline_access", "dorvidex-api" }
        }));
        app.MapGet("/.well-known/jwks", () =>
        {
            var key = cloud.SigningKey.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = Cloud.KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } });
        });
        app.MapGet("/connect/authorize", (HttpContext c) =>
        {
            var q = c.Request.Query;
            // Native apps redirect to a loopback address (RFC 8252) and must use PKCE with S256.
            if (q["response_type"] != "code" || string.IsNullOrEmpty(q["client_id"]) || q["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(q["code_challenge"]) || !Uri.TryCreate(q["redirect_uri"], UriKind.Absolute, out var redirect)
                || redirect.Scheme != "http" || !redirect.IsLoopback || redirect.Query.Length > 0)
                return Results.BadRequest("invalid_request");
            var code = Cloud.Secret();
            codes[code] = new(q["client_id"]!, redirect.OriginalString, q["code_challenge"]!, q["nonce"], q["scope"].ToString(), DateTimeOffset.UtcNow.AddMinutes(5));
            return Results.Redirect(redirect.OriginalString + "?code=" + code + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
        });
        app.MapPost("/connect/token", async (HttpContext c) =>
        {
            var f = await c.Request.ReadFormAsync();
            if (f["grant_type"] == "refresh_token")
            {
                // A refresh token is good once and is replaced by a new one.
                bool known;
                lock (cloud.Gate) known = cloud.RefreshTokens.Remove(f["refresh_token"].ToString(), out var until) && until > DateTimeOffset.UtcNow;
                return known ? Results.Json(new { access_token = cloud.IssueAccess(), token_type = "Bearer", expires_in = 3600, refresh_token = cloud.IssueRefresh() })
                    : Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            }
            // A code is good once, for five minutes, for the client, redirect and verifier it was issued to.
            if (f["grant_type"] != "authorization_code" || !codes.TryRemove(f["code"].ToString(), out var code)
                || code.Expires < DateTimeOffset.UtcNow || code.Redirect != f["redirect_uri"] || code.Client != f["client_id"]
                || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != code.Challenge)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var response = new Dictionary<string, object>
            {
                ["access_token"] = cloud.IssueAccess(), ["token_type"] = "Bearer", ["expires_in"] = 3600,
                ["id_token"] = cloud.Jwt(new() { ["iss"] = Issuer(c), ["sub"] = cloud.UserId, ["aud"] = code.Client, ["iat"] = now, ["exp"] = now + 3600, ["nonce"] = code.Nonce, ["email"] = cloud.Email })
            };
            if (code.Scope.Split(' ').Contains("offline_access")) response["refresh_token"] = cloud.IssueRefresh();
            return Results.Json(response);
        });
    }
}
