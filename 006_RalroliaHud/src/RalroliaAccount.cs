/*
 * Links this desktop device to a cloud account through a device-code flow, keeps the resulting
 * access and refresh tokens in an ISecretStore, and makes authorized calls with them. Each public
 * async method takes the single-slot gate, loads the persisted tokens and pending link once, and
 * then works on the in-memory copies. Tokens within 60 seconds of expiry are refreshed before use,
 * and a 401 on an authorized call gets one refresh and retry. Rejected sessions go through
 * InvalidateAsync, which clears memory and store and raises EntitlementInvalidated.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralrolia.Hud;

public sealed class RalroliaAccount : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri origin;
    private readonly DeviceIdentity identity;
    private readonly ISecretStore store;
    private readonly TimeProvider clock;
    /// <summary>
    /// Serializes every public async operation so that refreshes, link polling and store writes
    /// never interleave; the private helpers assume the caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private Tokens? tokens;
    private Pending? pending;
    /// <summary>
    /// Set only after both reads finish, so a failed read is retried on the next call.
    /// </summary>
    private bool loaded;

    public event Action? EntitlementInvalidated;

    public RalroliaAccount(HttpClient http, DeviceIdentity identity, ISecretStore store,
                        Uri? apiBase = null, TimeProvider? clock = null)
    {
        this.http = http;
        this.identity = identity;
        this.store = store;
        this.clock = clock ?? TimeProvider.System;
        // An explicit apiBase wins, then the RALROLIA_CLOUD_API variable, then the built-in
        // default; the check below rejects any of them that is not HTTPS or carries user info.
        origin = apiBase ?? new Uri(Environment.GetEnvironmentVariable("RALROLIA_CLOUD_API") ?? "https://hud-api.example/");
        if (origin.Scheme != "https" || !string.IsNullOrEmpty(origin.UserInfo))
            throw new ArgumentException("An HTTPS API base without credentials is required.");
    }

    private async Task LoadAsync(CancellationToken ct)
    {
        if (loaded) return;
        tokens = await ReadSecretAsync<Tokens>("tokens", ct);
        pending = await ReadSecretAsync<Pending>("pending-link", ct);
        loaded = true;
    }
    private async Task<T?> ReadSecretAsync<T>(string name, CancellationToken ct)
    {
        byte[]? b = await store.ReadAsync(name, ct);
        if (b is null) return default;
        // The store's buffer is zeroed whether deserialization succeeds or throws; a missing entry
        // yields default, which is null for the record types used here.
        try { return JsonSerializer.Deserialize<T>(b); }
        finally { CryptographicOperations.ZeroMemory(b); }
    }
    private async Task WriteSecretAsync<T>(string name, T value, CancellationToken ct)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        // The serialized secret is wiped after the write, even if the write fails.
        try { await store.WriteAsync(name, bytes, ct); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public async Task<DeviceLink> BeginLinkAsync(string deviceName, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            // An unexpired pending code is returned without contacting the server, so repeated
            // calls show the user the same code.
            if (pending is { } p && p.ExpiresAt > clock.GetUtcNow()) return LinkState();
            var (code, body) = await SendAsync(HttpMethod.Post, "/api/desktop/device",
                new { deviceId = identity.DeviceId, deviceName, publicKey = identity.PublicKey }, null, ct);
            EnsureSuccess(code, body);
            // The server may answer with tokens right away; SaveTokensAsync then stores them and
            // clears any pending link.
            if (body["accessToken"] is not null)
            {
                await SaveTokensAsync(body, ct);
                return new DeviceLink(true, null, null, null);
            }
            string user = Required(body, "userCode");
            string urlText = Required(body, "verificationUrl");
            // Only an absolute HTTPS verification URL is accepted; the string is stored and
            // LinkState rebuilds the Uri from it.
            if (!Uri.TryCreate(urlText, UriKind.Absolute, out Uri? url) || url.Scheme != "https")
                throw new InvalidDataException("Invalid verification URL.");
            // With no expiresInMinutes field the code lives 60 minutes, so a request at 12:00
            // expires at 13:00.
            pending = new Pending(user, urlText,
                clock.GetUtcNow().AddMinutes((int?)body["expiresInMinutes"] ?? 60));
            await WriteSecretAsync("pending-link", pending, ct);
            return LinkState();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// No pending code is reported as a finished link.
    /// </summary>
    private DeviceLink LinkState() => pending is null
        ? new DeviceLink(true, null, null, null)
        : new DeviceLink(false, pending.UserCode, new Uri(pending.VerificationUrl), pending.ExpiresAt);

    public async Task<DeviceLink> PollLinkAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            if (pending is null) throw new InvalidOperationException("No pending account link.");
            // An expired code is dropped from memory and store before throwing 410 code_expired,
            // so the next BeginLinkAsync asks for a new one.
            if (pending.ExpiresAt <= clock.GetUtcNow())
            {
                pending = null;
                await store.DeleteAsync("pending-link", ct);
                throw new RalroliaApiException(HttpStatusCode.Gone, "code_expired");
            }
            var (status, body) = await SendAsync(HttpMethod.Post, "/api/desktop/device",
                new { deviceId = identity.DeviceId, userCode = pending.UserCode }, null, ct);
            // 202 means approval is still outstanding; the caller keeps polling.
            if (status == HttpStatusCode.Accepted) return LinkState();
            // These statuses are final: all local state, including any existing tokens, is cleared
            // before throwing.
            if (status is HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone)
            {
                await InvalidateAsync();
                throw new RalroliaApiException(status, (string?)body["error"]);
            }
            EnsureSuccess(status, body);
            await SaveTokensAsync(body, ct);
            return new DeviceLink(true, null, null, null);
        }
        finally { gate.Release(); }
    }

    private async Task SaveTokensAsync(JsonObject body, CancellationToken ct)
    {
        string access = Required(body, "accessToken");
        // A response without a refresh token keeps the current one; with neither, the save fails.
        string refresh = (string?)body["refreshToken"] ?? tokens?.RefreshToken
            ?? throw new InvalidDataException("Refresh token missing.");
        // Lifetime falls back from accessTokenExpiresIn to expiresIn to 900 seconds, so a bare
        // response gives a 15-minute token.
        int seconds = (int?)body["accessTokenExpiresIn"] ?? (int?)body["expiresIn"] ?? 900;
        var next = new Tokens(access, refresh, clock.GetUtcNow().AddSeconds(seconds));
        // The store is written before memory is updated, so a failed write leaves the previous
        // tokens in use.
        await WriteSecretAsync("tokens", next, ct);
        tokens = next;
        pending = null;
        await store.DeleteAsync("pending-link", ct);
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        if (tokens is null) throw new InvalidOperationException("Account is not linked.");
        var (status, body) = await SendAsync(HttpMethod.Post, "/api/desktop/refresh",
            new { refreshToken = tokens.RefreshToken, deviceId = identity.DeviceId }, null, ct);
        // A 401, a 403 or an invalid_refresh_token error clears the session; EnsureSuccess then
        // throws for the non-2xx case.
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ||
            (string?)body["error"] == "invalid_refresh_token")
            await InvalidateAsync();
        EnsureSuccess(status, body);
        await SaveTokensAsync(body, ct);
    }

    public async Task RefreshSessionAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            await RefreshAsync(ct);
        }
        finally { gate.Release(); }
    }

    public async Task<string> GetAccessTokenAsync(bool forceRefresh = false, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            if (tokens is null) throw new InvalidOperationException("Account is not linked.");
            // The 60-second margin means a token expiring at 12:00:30 is refreshed when asked for
            // at 12:00:00.
            if (forceRefresh || tokens.ExpiresAt <= clock.GetUtcNow().AddSeconds(60)) await RefreshAsync(ct);
            return tokens.AccessToken;
        }
        finally { gate.Release(); }
    }

    public async Task<JsonObject> GetAuthorizedAsync(string path, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            if (tokens is null) throw new InvalidOperationException("Account is not linked.");
            if (tokens.ExpiresAt <= clock.GetUtcNow().AddSeconds(60)) await RefreshAsync(ct);
            var (status, body) = await SendAsync(HttpMethod.Get, path, null, tokens.AccessToken, ct);
            // Only one refresh and retry is made; the retried status goes through the checks
            // below.
            if (status == HttpStatusCode.Unauthorized)
            {
                await RefreshAsync(ct);
                (status, body) = await SendAsync(HttpMethod.Get, path, null, tokens.AccessToken, ct);
            }
            // A 401 after one refresh, or a 403, drops the stored session.
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                await InvalidateAsync();
            EnsureSuccess(status, body);
            return body;
        }
        finally { gate.Release(); }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            await LoadAsync(ct);
            // Without tokens there is nothing to revoke remotely, and only local state is cleared.
            if (tokens is not null)
            {
                if (tokens.ExpiresAt <= clock.GetUtcNow().AddSeconds(60)) await RefreshAsync(ct);
                var (status, body) = await SendAsync(HttpMethod.Delete, "/api/desktop/device",
                    new { deviceId = identity.DeviceId }, tokens.AccessToken, ct);
                if (status == HttpStatusCode.Unauthorized)
                {
                    await RefreshAsync(ct);
                    (status, body) = await SendAsync(HttpMethod.Delete, "/api/desktop/device",
                        new { deviceId = identity.DeviceId }, tokens.AccessToken, ct);
                }
                // A failed server-side delete throws here, before InvalidateAsync, so local tokens
                // are kept.
                EnsureSuccess(status, body);
            }
            await InvalidateAsync();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Memory is cleared first; store deletes ignore the caller's token so cancellation cannot
    /// leave one entry behind, and the event fires even if a delete throws.
    /// </summary>
    private async Task InvalidateAsync()
    {
        tokens = null;
        pending = null;
        try
        {
            await store.DeleteAsync("tokens", CancellationToken.None);
            await store.DeleteAsync("pending-link", CancellationToken.None);
        }
        finally { EntitlementInvalidated?.Invoke(); }
    }

    private async Task<(HttpStatusCode Status, JsonObject Body)> SendAsync(
        HttpMethod method, string path, object? payload, string? token, CancellationToken ct)
    {
        // The path is resolved against the origin; an absolute URL or a host-relative path like
        // //other would change the authority and is rejected.
        Uri uri = new(origin, path);
        if (uri.Scheme != origin.Scheme || uri.Authority != origin.Authority)
            throw new ArgumentException("API request must stay on the configured origin.", nameof(path));
        using var request = new HttpRequestMessage(method, uri);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        // The whole body is buffered so it can be parsed once and then wiped.
        byte[] raw = await response.Content.ReadAsByteArrayAsync(ct);
        try
        {
            JsonObject body;
            if (raw.Length > 0)
            {
                // JSON that is not an object becomes an empty object; unparsable JSON on a success
                // status still throws.
                try { body = JsonNode.Parse(raw) as JsonObject ?? new JsonObject(); }
                // A non-JSON error body is tolerated; the HTTP status still decides.
                catch (JsonException) when (!response.IsSuccessStatusCode) { body = new JsonObject(); }
            }
            else body = new JsonObject();
            return (response.StatusCode, body);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// A missing, null or empty string field all raise InvalidDataException naming the field.
    /// </summary>
    internal static string Required(JsonObject body, string property) =>
        ((string?)body[property]) is { Length: > 0 } value ? value : throw new InvalidDataException($"Required field missing: {property}.");
    internal static void EnsureSuccess(HttpStatusCode status, JsonObject body)
    {
        // Any status outside 200–299 throws, carrying the server's error code when the body has
        // one.
        if ((int)status is < 200 or >= 300) throw new RalroliaApiException(status, (string?)body["error"]);
    }
    public void Dispose() => gate.Dispose();
    private sealed record Tokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);
    private sealed record Pending(string UserCode, string VerificationUrl, DateTimeOffset ExpiresAt);
}
