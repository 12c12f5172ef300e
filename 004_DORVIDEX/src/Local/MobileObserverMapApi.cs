/*
 * Runs the observer map for the Stream Deck integration. Three native POST endpoints open, keep
 * alive and close sessions through MobileObserverMap, and a GET route serves the embedded page
 * files under /observer-map/. The middleware takes requests of the form Prefix/{id}/content/...,
 * authorizes the session, stores the lease in context.Items under MobileObserverMap.ScopeKey and
 * rewrites the path to an internal one. The resource route answers 401 when
 * MobileObserverMap.Scope finds no such lease.
 */
using System.Net;
using System.Security.Cryptography;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace DORVIDEX.Local;

public static partial class MobileObserverMapEndpoints
{
    private const string ResourcePrefix = "DORVIDEX.ObserverMap.";
    public const string Prefix = "/integrations/streamdeck/observer-map/";
    /// <summary>
    /// The cap is checked twice: once against Content-Length and again while reading, because a
    /// chunked body has no declared length.
    /// </summary>
    public const int MaximumOpenBytes = 16 * 1024;
    /// <summary>
    /// Keys are resource names with the prefix removed and backslashes turned into '/', so
    /// "DORVIDEX.ObserverMap.index.html" becomes "index.html". ToDictionary throws if two names map
    /// to the same key.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Resources = new(() =>
        typeof(MobileObserverMapEndpoints).Assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal))
            .ToDictionary(name => name[ResourcePrefix.Length..].Replace('\\', '/'), name => name, StringComparer.Ordinal));

    /// <summary>
    /// Exactly 32 lowercase hex characters. \A and \z anchor the whole string, so a trailing
    /// newline does not match.
    /// </summary>
    [GeneratedRegex("\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)] private static partial Regex SessionId();

    public static void MapMobileObserverMap(this WebApplication app)
    {
        // GetRequiredService throws here at mapping time if the service is not registered, instead
        // of on the first request.
        _ = app.Services.GetRequiredService<MobileObserverMap>();
        app.MapPost("/integrations/streamdeck/observer-map/open", async (HttpContext context, MobileObserverMap map) =>
        {
            // ExactNative also needs the raw request target to equal the decoded path, so
            // percent-encoded forms of this URL are rejected.
            if (!ExactNative(context, "/integrations/streamdeck/observer-map/open") || !context.Request.HasJsonContentType()) return Error(400, "Ungültige Observer-Anfrage.");
            if (context.Request.ContentLength > MaximumOpenBytes) return Error(413, "Observer-Anfrage zu groß.");
            try
            {
                using var stream = new MemoryStream();
                var buffer = new byte[4096];
                while (true)
                {
                    var count = await context.Request.Body.ReadAsync(buffer, context.RequestAborted);
                    if (count == 0) break;
                    // The running total is checked before each write, so a 16384-byte body passes
                    // and 16385 bytes returns 413 without buffering more.
                    if (stream.Length + count > MaximumOpenBytes) return Error(413, "Observer-Anfrage zu groß.");
                    stream.Write(buffer, 0, count);
                }
                using var document = JsonDocument.Parse(stream.ToArray());
                var root = document.RootElement;
                // The root must be an object with exactly two properties, instanceId and
                // workspaceId, both strings of 1 to 128 characters. A duplicated name fails
                // because the count stays 2 while one required name is missing.
                if (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Count() != 2 || !root.TryGetProperty("instanceId", out var instance) ||
                    !root.TryGetProperty("workspaceId", out var workspace) || instance.ValueKind != JsonValueKind.String || workspace.ValueKind != JsonValueKind.String ||
                    instance.GetString() is not { Length: > 0 and <= 128 } instanceId || workspace.GetString() is not { Length: > 0 and <= 128 } workspaceId)
                    return Error(400, "Ungültiger Observer-Kontext.");
                return Results.Json(map.Open(new(instanceId, workspaceId)), HudPanelSchema.Json);
            }
            catch (MobileObserverMapException error) { return Error(error.StatusCode, error.Message); }
            catch (JsonException) { return Error(400, "Ungültige Observer-Anfrage."); }
        }).DisableAntiforgery();
        app.MapPost("/integrations/streamdeck/observer-map/{id}/heartbeat", async (string id, HttpContext context, MobileObserverMap map) =>
        {
            // A malformed id gets 404 before any session lookup.
            if (!SessionId().IsMatch(id) || !ExactNative(context, Prefix + id + "/heartbeat")) return Results.NotFound();
            // HasBody reads from the stream, so a body sent without Content-Length is also caught.
            if (await HasBody(context)) return Error(400, "Observer-Heartbeat erwartet keinen Inhalt.");
            try { map.Heartbeat(id); return Results.NoContent(); }
            catch (MobileObserverMapException error) { return Error(error.StatusCode, error.Message); }
        }).DisableAntiforgery();
        app.MapPost("/integrations/streamdeck/observer-map/{id}/close", async (string id, HttpContext context, MobileObserverMap map) =>
        {
            if (!SessionId().IsMatch(id) || !ExactNative(context, Prefix + id + "/close")) return Results.NotFound();
            if (await HasBody(context)) return Error(400, "Observer schließen erwartet keinen Inhalt.");
            map.Close(id); return Results.NoContent();
        }).DisableAntiforgery();
        var contentTypes = new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider();
        app.MapGet("/observer-map/{**path}", (string? path, HttpContext context) =>
        {
            // Only requests that passed the content middleware carry a lease, so a direct request
            // gets 401.
            if (MobileObserverMap.Scope(context) == null) return Results.Unauthorized();
            if (!HttpMethods.IsGet(context.Request.Method) || context.Request.QueryString.HasValue) return Results.BadRequest();
            // An empty path serves index.html. The dictionary lookup is the only path check, so
            // just embedded resource names can be served.
            var safe = string.IsNullOrEmpty(path) ? "index.html" : path;
            if (!Resources.Value.TryGetValue(safe, out var resource)) return Results.NotFound();
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; script-src 'self'; connect-src 'self'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; font-src 'self'; object-src 'none'; base-uri 'self'; frame-ancestors 'self'; form-action 'none'";
            Stream stream = typeof(MobileObserverMapEndpoints).Assembly.GetManifestResourceStream(resource)!;
            // index.html is rewritten: its language placeholder becomes "en" or "de" and
            // LhmClockBootstrap.Document wraps it. Other files are streamed with a type found from
            // the extension, falling back to text/plain.
            if (safe == "index.html")
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                return Results.Content(LhmClockBootstrap.Document(reader.ReadToEnd().Replace("__DORVIDEX_LANGUAGE__", DORVIDEX.Localization.UiText.Language == "en" ? "en" : "de", StringComparison.Ordinal), "dorviDex Observer · Boltobserv", generic: true), "text/html", Encoding.UTF8);
            }
            return Results.Stream(stream, contentTypes.TryGetContentType(safe, out var type) ? type : "text/plain");
        });
    }

    public static void UseMobileObserverMap(this WebApplication app)
    {
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            if (!path.StartsWith(Prefix, StringComparison.Ordinal)) { await next(); return; }
            // Example: ".../observer-map/<32 hex>/content/observer-map/app.js" gives separator 32.
            // separator+9 skips the slash and "content/", so safe is "/observer-map/app.js".
            var rest = path[Prefix.Length..];
            var separator = rest.IndexOf('/');
            if (separator < 0 || !rest[(separator + 1)..].StartsWith("content/", StringComparison.Ordinal)) { await next(); return; }
            var id = rest[..separator];
            var safe = "/" + rest[(separator + 9)..];
            var raw = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
            // The request is rejected when the raw target before '?' differs from the decoded
            // path, the query is over 1536 characters or has non-printable ASCII, or an
            // X-DORVIDEX-Hud-Session header is present but is not a single value equal to id.
            if (!SessionId().IsMatch(id) || raw is not { } target || target.Split('?')[0] != path || !Canonical(safe) ||
                context.Request.QueryString.Value is { Length: > 1536 } ||
                context.Request.QueryString.Value?.Any(c => c is < ' ' or > '~') == true || context.Request.Headers["X-DORVIDEX-Hud-Session"].Count > 0 && (context.Request.Headers["X-DORVIDEX-Hud-Session"].Count != 1 || context.Request.Headers["X-DORVIDEX-Hud-Session"][0] != id))
            { context.Response.StatusCode = 400; return; }
            MobileObserverMapLease lease;
            // Authorize either returns a lease or throws with the status code to send.
            try { lease = context.RequestServices.GetRequiredService<MobileObserverMap>().Authorize(id); }
            catch (MobileObserverMapException error) { context.Response.StatusCode = error.StatusCode; return; }
            if (!Allowed(safe, context.Request)) { context.Response.StatusCode = 403; return; }
            if (context.Request.ContentLength > 64 * 1024) { context.Response.StatusCode = 413; return; }
            var maxSize = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The server's own body limit is also lowered to 64 KiB when it is still writable,
            // which covers bodies without Content-Length.
            if (maxSize is { IsReadOnly: false }) maxSize.MaxRequestBodySize = 64 * 1024;
            context.Items[MobileObserverMap.ScopeKey] = lease;
            context.Request.Path = safe;
            // Any Set-Cookie header is removed just before the response starts, whichever
            // downstream handler added it.
            context.Response.OnStarting(() => { context.Response.Headers.Remove("Set-Cookie"); return Task.CompletedTask; });
            // When the lease's Stop token fires, the connection is aborted and the linked
            // RequestAborted token is cancelled for downstream code. Both registrations are
            // disposed once next returns.
            using var registration = lease.Stop.Token.Register(context.Abort);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lease.Stop.Token);
            context.RequestAborted = linked.Token;
            await next();
        });
    }
    /// <summary>
    /// Accepts 2 to 2048 visible ASCII characters with no space, backslash, '%' or "//", and no "."
    /// or ".." segment.
    /// </summary>
    private static bool Canonical(string path) => path.Length is > 1 and <= 2048 && !path.Contains('\\') && !path.Contains('%') && !path.Contains("//", StringComparison.Ordinal) &&
        !path.Any(c => c is < '!' or > '~') && path.Split('/').All(part => part is not ("." or ".."));
    /// <summary>
    /// Allowlist of rewritten targets. Page files and the clock assets need GET with no query.
    /// /hud-live/v2 allows GET, POST or DELETE with query keys id or _ only. negotiate allows POST
    /// with negotiateVersion only. An empty query satisfies the key checks.
    /// </summary>
    private static bool Allowed(string path, HttpRequest request)
    {
        var get = HttpMethods.IsGet(request.Method); var post = HttpMethods.IsPost(request.Method);
        if (get && path.StartsWith("/observer-map/", StringComparison.Ordinal)) return !request.QueryString.HasValue;
        if (get && path is "/hud-browser/clock" or "/hud-browser/clock-bootstrap.js") return !request.QueryString.HasValue;
        if (path == "/hud-live/v2") return (get || post || HttpMethods.IsDelete(request.Method)) && request.Query.Keys.All(key => key is "id" or "_");
        return path == "/hud-live/v2/negotiate" && post && request.Query.Keys.All(key => key == "negotiateVersion");
    }
    private static bool ExactNative(HttpContext context, string expected) => !context.Request.QueryString.HasValue && !context.Request.PathBase.HasValue && context.Request.Path.Value == expected && context.Features.Get<IHttpRequestFeature>()?.RawTarget == expected;
    /// <summary>
    /// When Content-Length is absent or zero, one byte is read. That byte is consumed, which is
    /// acceptable only because any byte leads to rejection.
    /// </summary>
    private static async Task<bool> HasBody(HttpContext context) => context.Request.ContentLength > 0 || await context.Request.Body.ReadAsync(new byte[1], context.RequestAborted) != 0;
    /// <summary>
    /// Errors share one JSON shape, {ok:false, message}, with the given status.
    /// </summary>
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);
}

/// <summary>
/// Value is a JsonElement, which stays valid only while its JsonDocument is undisposed unless
/// cloned.
/// </summary>
public sealed record DeckChange(string Section, string Field, JsonElement Value);
