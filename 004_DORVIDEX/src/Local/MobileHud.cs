/*
 * Serves mobile HUD web views on the local host under /integrations/streamdeck/hud-web/. Three
 * POST endpoints open, heartbeat and close a session through the MobileHudWeb service, and they
 * take only requests whose raw target equals the decoded path with no query string. A middleware
 * handles paths of the form {id}/content/...: it checks the session id and path shape and gets a
 * lease from MobileHudWeb.Authorize. It then checks the method and path against an allow list
 * built from the lease's package manifest, rewrites the request path and ties request cancellation
 * to the lease's Stop token. Two observer map records are declared alongside.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using DORVIDEX.Live.Contracts;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORVIDEX.Local;

public static partial class MobileHudWebEndpoints
{
    /// <summary>
    /// Limit for the open request body, checked against both the declared Content-Length and the
    /// bytes actually read, since a request may omit Content-Length.
    /// </summary>
    public const int MaximumOpenBytes = 16 * 1024;

    /// <summary>
    /// A session id is exactly 32 lowercase hex characters; \A and \z anchor the whole string, so
    /// even a trailing newline fails.
    /// </summary>
    [GeneratedRegex("\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)]
    private static partial Regex SessionId();

    /// <summary>
    /// Legacy reads after "/api/": "teams", "teams/&lt;slug&gt;", "teams/logo/&lt;slug&gt;",
    /// "players", or "players/avatar/steamid/" plus exactly 17 digits.
    /// </summary>
    [GeneratedRegex("\\A(?:teams(?:/(?:logo/)?[A-Za-z0-9_-]+)?|players(?:/avatar/steamid/[0-9]{17})?)\\z", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyRead();

    public static void MapMobileHudWeb(this WebApplication app)
    {
        // Resolving the service here makes a missing registration throw when routes are mapped
        // rather than on the first request.
        _ = app.Services.GetRequiredService<MobileHudWeb>();
        app.MapPost("/integrations/streamdeck/hud-web/open", async (HttpContext context, MobileHudWeb web) =>
        {
            if (!ExactNative(context) || !context.Request.HasJsonContentType())
                return Error(400, "Ungültige HUD-Webanfrage.");
            if (context.Request.ContentLength > MaximumOpenBytes) return Error(413, "HUD-Webanfrage zu groß.");
            try
            {
                using var memory = new MemoryStream();
                var buffer = new byte[4096];
                int read;
                // Counts the bytes really received, so a body without a Content-Length, or with a
                // wrong one, still stops at the limit; once 16384 bytes are buffered, any further
                // read answers 413.
                while ((read = await context.Request.Body.ReadAsync(buffer, context.RequestAborted)) != 0)
                {
                    if (memory.Length + read > MaximumOpenBytes) return Error(413, "HUD-Webanfrage zu groß.");
                    memory.Write(buffer, 0, read);
                }
                // A body holding only the JSON literal null deserializes to null, which is passed
                // to Open as it is.
                var body = JsonSerializer.Deserialize<MobileHudPreviewOpen>(memory.ToArray(), HudPanelSchema.Json);
                return Results.Json(web.Open(body), HudPanelSchema.Json);
            }
            catch (MobileHudWebException error) { return Error(error.StatusCode, error.Message); }
            catch (JsonException) { return Error(400, "Ungültige HUD-Webanfrage."); }
        }).DisableAntiforgery();
        app.MapPost("/integrations/streamdeck/hud-web/{id}/heartbeat", async (string id, HttpContext context, MobileHudWeb web) =>
        {
            // A malformed id or non-exact target answers 404, the same as an unknown route.
            if (!ExactNative(context) || !SessionId().IsMatch(id)) return Results.NotFound();
            if (await HasBody(context)) return Error(400, "HUD-Heartbeat erwartet keinen Inhalt.");
            try { web.Heartbeat(id); return Results.NoContent(); }
            catch (MobileHudWebException error) { return Error(error.StatusCode, error.Message); }
        }).DisableAntiforgery();
        app.MapPost("/integrations/streamdeck/hud-web/{id}/close", async (string id, HttpContext context, MobileHudWeb web) =>
        {
            if (!ExactNative(context) || !SessionId().IsMatch(id)) return Results.NotFound();
            if (await HasBody(context)) return Error(400, "HUD-Webansicht schließen erwartet keinen Inhalt.");
            web.Close(id);
            return Results.NoContent();
        }).DisableAntiforgery();
    }

    public static void UseMobileHudWeb(this WebApplication app) => app.Use(async (context, next) =>
    {
        const string prefix = "/integrations/streamdeck/hud-web/";
        string path = context.Request.Path.Value ?? "";
        if (!path.StartsWith(prefix, StringComparison.Ordinal)) { await next(); return; }
        string rest = path[prefix.Length..];
        int separator = rest.IndexOf('/');
        if (separator < 0 || !rest[(separator + 1)..].StartsWith("content/", StringComparison.Ordinal)) { await next(); return; }
        // For ".../hud-web/<id>/content/huds/x/index.html", rest begins "<id>/content/...", and
        // separator + 9 skips the "/" plus the 8 characters of "content/", giving hudPath
        // "/huds/x/index.html".
        string id = rest[..separator], hudPath = "/" + rest[(separator + 9)..];
        string? raw = context.Features.Get<IHttpRequestFeature>()?.RawTarget;
        // Rejects the request when the raw target path differs from the decoded path, so encoded
        // separators or dots cannot reach the HUD path unnoticed. An X-DORVIDEX-Hud-Session header,
        // if sent, must match the id in the path.
        if (!SessionId().IsMatch(id) || raw is null || raw.Split('?')[0] != context.Request.Path.ToUriComponent() || !Canonical(hudPath)
            || (context.Request.QueryString.Value?.Length > 1_536) || context.Request.QueryString.Value?.Any(c => c < 0x20 || c > 0x7E) == true
            || context.Request.Headers["X-DORVIDEX-Hud-Session"].Count > 0 && context.Request.Headers["X-DORVIDEX-Hud-Session"].ToString() != id)
        { context.Response.StatusCode = 400; return; }
        MobileHudWebLease lease;
        // An authorization failure ends the request with the status code carried by the exception,
        // before any path checks run.
        try { lease = context.RequestServices.GetRequiredService<MobileHudWeb>().Authorize(id, false); }
        catch (MobileHudWebException error) { context.Response.StatusCode = error.StatusCode; return; }
        if (!Allowed(lease, hudPath, context.Request)) { context.Response.StatusCode = 403; return; }
        // The declared length is checked first; the server limit set below also bounds chunked
        // bodies, but only while that feature is still writable.
        if (context.Request.ContentLength > 65_536) { context.Response.StatusCode = 413; return; }
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } requestLimit)
            requestLimit.MaxRequestBodySize = 65_536;

        // Downstream handlers read the lease from Items under ScopeKey.
        context.Items[MobileHudWeb.ScopeKey] = lease;
        // The path is rewritten only after Allowed has approved hudPath, so routing further down
        // sees exactly the path that was checked.
        context.Request.Path = hudPath;
        context.Response.OnStarting(() =>
        {
            // Removed just before headers go out, so nothing downstream can set a cookie through a
            // HUD view.
            context.Response.Headers.Remove("Set-Cookie");
            return Task.CompletedTask;
        });
        // If the lease's Stop token is cancelled, the connection is aborted; both registrations
        // are disposed once next() returns.
        using var registration = lease.Stop.Token.Register(context.Abort);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lease.Stop.Token);
        context.RequestAborted = linked.Token;
        await next();
    });

    /// <summary>
    /// Rejects "/" alone, paths over 2048 characters, backslashes, percent signs, empty segments,
    /// control characters and "." or ".." segments; "/a/./b" and "/a//b" both fail.
    /// </summary>
    private static bool Canonical(string path)
    {
        int length = path.Length;
        return length > 1 && length <= 2048 && !path.Contains('\\') && !path.Contains('%')
            && !path.Contains("//", StringComparison.Ordinal) && !path.Any(char.IsControl)
            && path.Split('/').All(part => part != "." && part != "..");
    }

    private static bool Allowed(MobileHudWebLease lease, string path, HttpRequest request)
    {
        bool read = HttpMethods.IsGet(request.Method), write = HttpMethods.IsPost(request.Method);
        var h = lease.Package; string prefix = "/" + h.UrlPath;
        // Token-like query keys are refused for every path before any other rule applies.
        if (request.Query.Keys.Any(key => key.Equals("access_token", StringComparison.OrdinalIgnoreCase)
            || key.Equals("token", StringComparison.OrdinalIgnoreCase) || key.Equals("authorization", StringComparison.OrdinalIgnoreCase))) return false;
        // Files of a non-lhm package are readable under its own URL path, except a route that
        // belongs to another subview than the lease's target. Trailing slashes are trimmed first,
        // so a route matches with or without a final slash.
        if (read && h.Manifest.Runtime != "lhm" && path.StartsWith(prefix, StringComparison.Ordinal))
        {
            string relative = path[prefix.Length..].TrimEnd('/');
            return !h.Manifest.Subviews.Any(v => v.Route == relative && v.Route != lease.Target.Route);
        }
        string lhmPrefix = $"/compat/huds/{lease.Target.HudId}/{lease.Target.Version}/";
        if (read && h.Manifest.Runtime == "lhm" && path.StartsWith(lhmPrefix, StringComparison.Ordinal)) return true;
        if (read && path is "/hud-browser/options" or "/interface-language.js" or "/local.css") return true;
        if (read && path is "/hud-browser/clock" or "/hud-browser/clock-lifecycle.js" or "/hud-browser/clock-bootstrap.js")
            return !request.QueryString.HasValue;
        if (read && path == "/hud-browser/manager-bridge.js") return h.Manifest.ApiVersion == 3 && !request.QueryString.HasValue;
        if (read && path == "/hud-browser/lhm-clock.js") return h.Manifest.Runtime == "lhm" && !request.QueryString.HasValue;
        if (write && path == "/hud-browser/session" && !request.QueryString.HasValue) return true;
        // path[12..] is whatever follows "/cast-media/"; it must be a single non-empty segment.
        if (read && path.StartsWith("/cast-media/", StringComparison.Ordinal) && path[12..].Length > 0 && !path[12..].Contains('/')) return true;
        if (path is "/hud-live/v2" or "/hud-live/v3" or "/hud-live/panels" or "/hud-live/recordings")
            return (read || write || HttpMethods.IsDelete(request.Method)) && request.Query.Keys.All(key => key is "id" or "_" );
        if (path is "/hud-live/v2/negotiate" or "/hud-live/v3/negotiate" or "/hud-live/panels/negotiate" or "/hud-live/recordings/negotiate")
            return write && request.Query.Keys.All(key => key is "negotiateVersion");
        // Every rule below applies only to packages whose runtime is "lhm".
        if (h.Manifest.Runtime != "lhm") return false;
        if (path == "/socket.io/") return (read || write) && request.Query.Keys.All(key => key is "EIO" or "transport" or "t" or "sid" or "b64");
        if (!read || !path.StartsWith("/api/", StringComparison.Ordinal)) return false;
        // "/api/" is 5 characters, so legacy is the remainder after it.
        string legacy = path[5..], prefixForPanel = $"huds/{lease.Target.HudId}/{lease.Target.Version}/";
        if (legacy is "match/current" or "match" or "camera" or "tournament" or "radar/maps" or "game-maps/cs2" || LegacyRead().IsMatch(legacy)) return true;
        // Requires exactly two segments after the panel prefix; "/api/huds/h1/2/theme/logo" yields
        // section "theme" and input "logo", allowed only if that section has an Image input of
        // that name.
        if (legacy.StartsWith(prefixForPanel, StringComparison.Ordinal) && legacy[prefixForPanel.Length..].Split('/') is [var section, var input])
            return h.Panel.Any(s => s.Name == section && s.Inputs.Any(f => f.Name == input && f.Type == HudPanelFieldType.Image));
        return false;
    }

    /// <summary>
    /// Any query string or percent-encoding makes the raw target differ from the decoded path and
    /// fails this check.
    /// </summary>
    private static bool ExactNative(HttpContext context) => !context.Request.QueryString.HasValue
        && context.Features.Get<IHttpRequestFeature>()?.RawTarget == context.Request.Path.Value;

    /// <summary>
    /// When the length is absent or zero, this reads one byte to detect a body; that byte is
    /// consumed, which is harmless because a body leads to rejection.
    /// </summary>
    private static async Task<bool> HasBody(HttpContext context) => context.Request.ContentLength > 0
        || await context.Request.Body.ReadAsync(new byte[1], context.RequestAborted) != 0;

    /// <summary>
    /// Error responses share the JSON shape {ok: false, message} with the given status code.
    /// </summary>
    private static IResult Error(int status, string message) => Results.Json(new { ok = false, message }, statusCode: status);
}

public sealed record MobileObserverMapOpen(string InstanceId, string WorkspaceId);
public sealed record MobileObserverMapTarget(string Id, string InstanceId, string WorkspaceId, string EntryPath);
