/*
 * Serves installed HUD packages to a browser over HTTP: a wrapper page per HUD, the package files
 * themselves (with HTML rewritten on the way out), session and clock helpers, and routes that
 * track each open page as a "use". Every HTML page is checked with StartBlockReason and tagged by
 * DocumentHeaders. Unless the request has a mobile scope, each HTML page also gets a script from
 * RegisterUse, which calls store.BeginUse; the package-use close route later calls EndUse. The
 * session cookie holds session.Secret and is set by the session POST and by unscoped package HTML.
 * session.Accepts checks that cookie on the clock, options and cast-media routes.
 */
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Connections;
using Ralrolia.Hud;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Options;
using DORVIDEX.Contracts;
using Microsoft.AspNetCore.Http;
using DORVIDEX.Local;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DORVIDEX.Live.Contracts;
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.SignalR;

namespace DORVIDEX.Local;

public static class HudPackageEndpoints
{
    /// <summary>
    /// Maps HUD views first, then every route below. The content-type provider built further down
    /// is created once here and shared by all package-file requests.
    /// </summary>
    public static void MapHudPackages(this WebApplication app)
    {
        HudViewEndpoints.MapHudViews(app);
        // Serves the lifecycle script that RegisterUse's script tag points at; no-store makes the
        // browser fetch it again instead of reusing a cached copy.
        app.MapGet("/hud-browser/package-use.js", (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            return Results.Content(HudPackageLifecycle.Script, "text/javascript",
                System.Text.Encoding.UTF8);
        });

        // Returns JSON for one use of a package: the session epoch as compatibility, the current
        // manifest's version and runtime, whether the store knows the use id, and the routes with
        // "" for the root first. For example, subviews "stats" and "map" give ["", "stats",
        // "map"]. With no current package, version and runtime are null and routes is [""].
        app.MapGet("/hud-browser/package-state/{id}/{use:guid}", (string id, Guid use, HttpContext context, HudPackageStore store, HudBrowserSession session) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            var local = MobileHudWeb.Scope(context);
            // Requests without a mobile scope must look like same-origin fetches from a served
            // overlay page: no query string, the X-DORVIDEX-HUD marker set to "1", and any Origin or
            // Sec-Fetch-Site header present must name this host. A missing Origin or
            // Sec-Fetch-Site header is allowed.
            if (local == null &&
                (context.Request.QueryString.HasValue ||
                 context.Request.Headers["X-DORVIDEX-HUD"] != "1" ||
                 (context.Request.Headers.Origin.Count > 0 &&
                  context.Request.Headers.Origin.ToString() != $"{context.Request.Scheme}://{context.Request.Host}") ||
                 (context.Request.Headers["Sec-Fetch-Site"].Count > 0 &&
                  context.Request.Headers["Sec-Fetch-Site"].ToString() != "same-origin")))
                return Results.StatusCode(403);
            // The id must be a lowercase letter followed by up to 63 lowercase letters, digits or
            // hyphens, so 1 to 64 characters; \A and \z anchor the whole string. Ids that fail
            // this get 404 before the store is asked anything.
            if (!Regex.IsMatch(id, "\\A[a-z][a-z0-9-]{0,63}\\z")) return Results.NotFound();
            if (!store.HasAccess(id)) return Results.StatusCode(403);
            var state = store.DocumentState(id, use);
            var compatibility = session.Epoch;
            var version = state.Current?.Manifest.Version;
            var runtime = state.Current?.Manifest.Runtime;
            var known = state.UseKnown;
            var routes = state.Current == null ? new[] { "" } : state.Current.Manifest.Subviews.Select(view => view.Route).Prepend("").ToArray();
            return Results.Json(new { compatibility, version, runtime, known, routes }, HudPanelSchema.Json);
        });

        // Lets a page poll whether its use id is still registered: 204 if the store has it, 404
        // otherwise.
        app.MapGet("/hud-browser/package-use/{use:guid}", (Guid use, HttpContext context, HudPackageStore store) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return store.HasUse(use) ? Results.NoContent() : Results.NotFound();
        });
        // Returns 204 after EndUse whatever the store held for that use id.
        app.MapPost("/hud-browser/package-use/{use:guid}/close", (Guid use, HudPackageStore store) =>
        {
            store.EndUse(use);
            return Results.NoContent();
        });

        // Unscoped callers must send the X-DORVIDEX-HUD marker set to "1"; scoped callers skip
        // this check.
        app.MapPost("/hud-browser/session", (HttpContext context, HudBrowserSession session, HudPackageStore store) =>
        {
            if (MobileHudWeb.Scope(context) == null && context.Request.Headers["X-DORVIDEX-HUD"] != "1") return Results.StatusCode(403);
            var id = context.Request.Headers["X-DORVIDEX-HUD-Id"].ToString();
            var version = context.Request.Headers["X-DORVIDEX-HUD-Version"].ToString();
            // Sending either HUD header turns the call into a start check for that HUD. A scoped
            // request must name exactly its scope's target id and version. Otherwise it gets 403.
            if (id.Length > 0 || version.Length > 0)
            {
                var local = MobileHudWeb.Scope(context);
                if (local != null && (local.Target.HudId != id || local.Target.Version != version)) return Results.StatusCode(403);
                var blocked = store.StartBlockReason(id, version);
                // A block reason is sent as text, with 409 when the caller has access to the id
                // and 403 when it does not; the two other HTML routes below use the same mapping.
                if (blocked != null) return Results.Text(blocked, statusCode:
                    store.HasAccess(id) ? StatusCodes.Status409Conflict : StatusCodes.Status403Forbidden);
            }
            context.Response.Headers["X-DORVIDEX-HUD-Compatibility"] = "1";
            // Features are sorted ordinally, so the header value does not depend on the set's
            // order.
            context.Response.Headers["X-DORVIDEX-HUD-Features"] = string.Join(",",
                store.HostCompatibility.Features.Order(StringComparer.Ordinal));
            context.Response.Headers["X-DORVIDEX-Version"] = store.HostCompatibility.DorvidexVersion;
            // Scoped requests get the compatibility headers but no cookie.
            if (MobileHudWeb.Scope(context) != null) return Results.NoContent();
            // The cookie is HttpOnly, SameSite Strict and has path "/", so the browser sends it to
            // every route here that calls session.Accepts. Its name comes from the request
            // context.
            context.Response.Cookies.Append(HudBrowserSession.CookieName(context), session.Secret, new()
            {
                HttpOnly = true,
                SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict,
                Path = "/"
            });
            return Results.NoContent();
        });

        app.MapGet("/hud-browser/clock", (HttpContext context,
            HudBrowserSession session, TimeProvider clock) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            // The session check runs before the method and query checks, so a request without the
            // cookie gets 401, never 400.
            if (!session.Accepts(context)) return Results.Unauthorized();
            if (!HttpMethods.IsGet(context.Request.Method) || context.Request.QueryString.HasValue)
                return Results.BadRequest();
            // The time comes from the injected TimeProvider, not from the system clock directly.
            return Results.Json(new HudClockSample(clock.GetUtcNow()), HudPanelSchema.Json);
        });
        app.MapGet("/hud-browser/clock-lifecycle.js", (HttpContext context, HudBrowserSession session) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            if (!session.Accepts(context)) return Results.Unauthorized();
            if (!HttpMethods.IsGet(context.Request.Method) || context.Request.QueryString.HasValue)
                return Results.BadRequest();
            // observe reports visibility to the receiver through HudClockVisibilityChanged. The
            // page counts as visible only when no pagehide is pending and document.visibilityState
            // is "visible". It reports once at once and again on each event. Call failures are
            // swallowed. dispose removes the listeners and does nothing when called a second time.
            const string script = """
export function observe(receiver) {
  let disposed = false;
  let pageHidden = false;
  const notify = () => {
    if (disposed) return;
    const visible = !pageHidden && document.visibilityState === 'visible';
    // Do not queue behind an in-flight synchronization: a hidden document
    // must invalidate it immediately. The receiver rejects old generations.
    try {
      Promise.resolve(receiver.invokeMethodAsync('HudClockVisibilityChanged', visible)).catch(() => {});
    } catch (_) { /* A receiver may already be disposed during page teardown. */ }
  };
  const hidden = () => { pageHidden = true; notify(); };
  const shown = () => { pageHidden = false; notify(); };
  document.addEventListener('visibilitychange', notify);
  window.addEventListener('pagehide', hidden);
  window.addEventListener('pageshow', shown);
  notify();
  return {
    dispose() {
      if (disposed) return;
      disposed = true;
      document.removeEventListener('visibilitychange', notify);
      window.removeEventListener('pagehide', hidden);
      window.removeEventListener('pageshow', shown);
    }
  };
}
""";
            return Results.Content(script, "text/javascript", System.Text.Encoding.UTF8);
        });
        // Same gate as the clock routes; the script body comes from LhmClockBootstrap.Script.
        app.MapGet("/hud-browser/clock-bootstrap.js", (HttpContext context, HudBrowserSession session) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            if (!session.Accepts(context)) return Results.Unauthorized();
            if (!HttpMethods.IsGet(context.Request.Method) || context.Request.QueryString.HasValue)
                return Results.BadRequest();
            return Results.Content(LhmClockBootstrap.Script, "text/javascript",
                System.Text.Encoding.UTF8);
        });

        app.MapGet("/hud-browser/options", (HttpContext context, HudBrowserSession session, IOptionsMonitor<DefaultHudOptions> options,
            CastLibraryStore library) =>
        {
            if (!session.Accepts(context)) return Results.Unauthorized();
            // Reads the current value through IOptionsMonitor on each request and passes it
            // through library.Apply before returning it.
            return Results.Json(library.Apply(options.CurrentValue));
        });

        app.MapGet("/cast-media/{name}", (string name, HttpContext context,
            HudBrowserSession session, CastLibraryStore library) =>
        {
            if (!session.Accepts(context)) return Results.Unauthorized();
            // A name the library cannot resolve gives 404; otherwise the content type is chosen
            // from the resolved path.
            var path = library.ResolveImage(name);
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            return path == null ? Results.NotFound() :
                Results.File(path, CastLibraryStore.ImageContentType(path));
        });

        app.MapHub<LiveHub>("/hud-live/v2");
        app.MapHub<LiveV3Hub>("/hud-live/v3");

        // Wrapper page for the latest installed version of a HUD. SingleOrDefault throws if two
        // latest entries share the id. The route is the path with trailing slashes removed. An
        // empty route means the root; any other route must equal a subview route exactly, or the
        // result is 404.
        app.MapGet("/huds/{id}/{**path}", (string id, string? path, HttpContext context,
            HudPackageStore store, HudBrowserSession session) =>
        {
            var subject = store.ListLatest().SingleOrDefault(p => p.Manifest.Id == id);
            if (subject is null) return Results.NotFound();
            var blocked = store.StartBlockReason(id, subject.Manifest.Version);
            if (blocked != null) return Results.Text(blocked, statusCode:
                store.HasAccess(id) ? StatusCodes.Status409Conflict : StatusCodes.Status403Forbidden);
            var route = path?.TrimEnd('/') ?? "";
            var subview = subject.Manifest.Subviews.SingleOrDefault(v => v.Route == route);
            if (route.Length > 0 && subview is null) return Results.NotFound();
            DocumentHeaders(context, id, subject.Manifest.Version, route);
            context.Response.Headers.CacheControl = "no-store";
            // A root request without a trailing slash is redirected with 302 to the slash form,
            // keeping the query, e.g. /huds/abc?x=1 to /huds/abc/?x=1.
            if (route.Length == 0 && !context.Request.Path.Value!.EndsWith('/'))
                return Results.Redirect(context.Request.Path + "/" + context.Request.QueryString, permanent: false);
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The wrapper itself loads nothing by default: scripts only from this origin,
            // WebSocket only to this host, inline styles only, and frames only from this origin.
            context.Response.Headers["Content-Security-Policy"] = "default-src " +
                "'none'; script-src 'self'; connect-src 'self' ws://" +
                context.Request.Host + "; style-src 'unsafe-inline'; " +
                "frame-src 'self'; frame-ancestors 'self'; base-uri 'none'";
            context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
            var title = WebUtility.HtmlEncode(subject.Manifest.Name + (subview is null ? "" : " · " + subview.Name));
            // For the "lhm" runtime the frame points at the compat path and isProd is forced to
            // "1", replacing any value in the query; id "abc", version "1.2.0" gives
            // /compat/huds/abc/1.2.0/?isProd=1. Other runtimes frame the package URL path plus the
            // route.
            var frameRoot = subject.Manifest.Runtime == "lhm"
                ? $"/compat/huds/{id}/{subject.Manifest.Version}/"
                : "/" + subject.UrlPath + route;
            var frameQuery = context.Request.QueryString.ToString();
            if (subject.Manifest.Runtime == "lhm")
            {
                var query = Microsoft.AspNetCore.WebUtilities.QueryHelpers.ParseQuery(frameQuery);
                query["isProd"] = "1";
                frameQuery = Microsoft.AspNetCore.Http.QueryString.Create(query).ToString();
            }
            var frameUrl = WebUtility.HtmlEncode(
                frameRoot + frameQuery);
            // The routes JSON goes inside an HTML attribute, so it is HTML-encoded after
            // serialization.
            var routes = WebUtility.HtmlEncode(System.Text.Json.JsonSerializer.Serialize(
                subject.Manifest.Subviews.Select(v => v.Route).Prepend("")));
            // Only runtimes other than "lhm" get data attributes on the iframe;
            // data-hud-controlled is "true" only for the root route.
            var attrs = subject.Manifest.Runtime == "lhm" ? ""
                : $" data-hud-id=\"{id}\" data-hud-version=\"{subject.Manifest.Version}\" " +
                $"data-hud-root=\"/{subject.UrlPath}\" data-hud-api=\"{subject.Manifest.ApiVersion}\" " +
                $"data-hud-controlled=\"{(route.Length == 0 ? "true" : "false")}\" " +
                $"data-hud-routes=\"{routes}\"";
            // signalr.js is included for every API version except 3; view.js is included for every
            // runtime except "lhm".
            var controller = subject.Manifest.Runtime == "lhm" ? ""
                : (subject.Manifest.ApiVersion == 3 ? "" : "<script src=\"/hud-browser/signalr.js\"></script>") +
                  "<script src=\"/hud-browser/view.js\"></script>";
            // Each wrapper load starts a new use. deferred is false, so the lifecycle script in
            // head runs while the page is still parsing.
            var lifecycle = RegisterUse(store, id, subject.Manifest.Version, session.Epoch, route, deferred: false);
            return Results.Content($@"<!doctype html><html><head><meta charset=""utf-8""><meta name=""viewport"" content=""width=device-width, initial-scale=1""><title>{title}</title>{lifecycle}<style>html,body{{margin:0;width:100%;height:100%;overflow:hidden;background:transparent}}iframe{{display:block;width:100%;height:100%;border:0;background:transparent}}</style></head><body><iframe src=""{frameUrl}"" title=""{title}"" allow=""autoplay""{attrs}></iframe>{controller}</body></html>", "text/html", System.Text.Encoding.UTF8);
        });

        // Adds mappings for .wasm, .dat and .dll before any request reads from the shared
        // provider.
        var types = new FileExtensionContentTypeProvider();
        types.Mappings[".wasm"] = "application/wasm";
        types.Mappings[".dat"] = "application/octet-stream";
        types.Mappings[".dll"] = "application/octet-stream";
        app.MapGet("/hud-packages/{id}/{version}/{**path}", (string id, string version, string? path, HttpContext context,
            HudPackageStore store, HudBrowserSession session) =>
        {
            // When the path names a subview, Resolve gets a null path, so the package's root file
            // is served for that route instead of a file at that path.
            var subview = store.ResolveSubview(id, version, path);
            var file = store.Resolve(id, version, subview is null ? path : null);
            // The requested version has no such file. If the id exists and the path is empty,
            // "index.html" or a known subview route, the request is redirected to the latest
            // version; "index.html" becomes the root. Anything else gives 404.
            if (file is null)
            {
                var subject = store.ListLatest().SingleOrDefault(p => p.Manifest.Id == id);
                var route = path?.TrimEnd('/') ?? "";
                if (subject is null || (route.Length != 0 && route != "index.html" && !subject.Manifest.Subviews.Any(v => v.Route == route)))
                    return Results.NotFound();
                return Results.Redirect("/" + subject.LatestUrlPath + (route == "index.html" ? "" : route) + context.Request.QueryString, permanent: false);
            }
            // An empty path without a trailing slash redirects to the slash form so relative URLs
            // resolve inside the package.
            if (string.IsNullOrEmpty(path) && !context.Request.Path.Value!.EndsWith('/'))
                return Results.Redirect(context.Request.Path + "/" + context.Request.QueryString,
                    permanent: false);
            // Extensions the provider does not know are served as application/octet-stream.
            if (!types.TryGetContentType(file, out var contentType))
                contentType = "application/octet-stream";
            // Only HTML documents are checked against the start block; scripts, images and other
            // assets are still served.
            if (contentType == "text/html")
            {
                var blocked = store.StartBlockReason(id, version);
                if (blocked != null) return Results.Text(blocked, statusCode:
                    store.HasAccess(id) ? StatusCodes.Status409Conflict : StatusCodes.Status403Forbidden);
            }
            context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // Package pages may run WebAssembly through 'wasm-unsafe-eval', show data: images,
            // open WebSockets to this host and frame only this origin plus two fixed external
            // pages.
            context.Response.Headers["Content-Security-Policy"] = "default-src 'self'; " +
                "script-src 'self' 'wasm-unsafe-eval'; style-src 'self' 'unsafe-inline'; " +
                "img-src 'self' data:; font-src 'self'; connect-src 'self' ws://" +
                context.Request.Host + "; frame-src 'self' " +
                "https://player-cams.example/playercams/view https://www.player-cams.example/playercams/view; object-src 'none'; " +
                "base-uri 'self'; frame-ancestors 'self'";
            if (contentType == "text/html")
            {
                DocumentHeaders(context, id, version, subview is null ? "" : path!.TrimEnd('/'));
                context.Response.Headers.CacheControl = "no-store";
                // The whole file is read into memory as text so it can be rewritten.
                var content = File.ReadAllText(file);
                // A subview is served from the root document. Existing base tags are removed, and
                // a base pointing at the subview's URL path is inserted after every opening head
                // tag, so relative URLs resolve against the subview. A document with no head tag
                // gets no base.
                if (subview is not null)
                {
                    var rootBase = $"<base href=\"/{subview.UrlPath}\">";
                    content = Regex.Replace(content, "<base\\b[^>]*>", "", RegexOptions.IgnoreCase);
                    content = Regex.Replace(content, "<head\\b[^>]*>",
                        match => match.Value + rootBase, RegexOptions.IgnoreCase);
                }
                // Single throws unless exactly one listed package has this id and version.
                var package = store.List().Single(p => p.Manifest.Id == id && p.Manifest.Version == version);
                if (package.Manifest.ApiVersion == 3)
                    content = RegisterManager(content, package, MobileHudWeb.Scope(context) != null);
                var scoped = MobileHudWeb.Scope(context) != null;
                // Scoped requests get neither a use script nor a cookie. Unscoped requests
                // register a deferred use and have its tag appended to the end of the content;
                // appending null adds nothing.
                var lifecycle = scoped ? null : RegisterUse(store, id, version,
                    session.Epoch, subview is null ? "" : path!.TrimEnd('/'));
                content += lifecycle;
                if (!scoped)
                    context.Response.Cookies.Append(HudBrowserSession.CookieName(context),
                        session.Secret, new()
                        {
                            HttpOnly = true,
                            SameSite = Microsoft.AspNetCore.Http.SameSiteMode.Strict,
                            Path = "/"
                        });
                return Results.Content(LhmClockBootstrap.Document(content, id, true,
                    package.Manifest.ApiVersion == 3,
                    lifecycle),
                    "text/html", System.Text.Encoding.UTF8);
            }
            // BrowserContent returns null when the file is to be sent unchanged, and bytes when it
            // is to be sent as returned. An InvalidDataException becomes 422.
            try
            {
                var content = LhmPackage.BrowserContent(store.List().Single(p => p.Manifest.Id == id && p.Manifest.Version == version), file);
                return content == null ? Results.File(file, contentType) : Results.Bytes(content, contentType);
            }
            catch (InvalidDataException)
            {
                return Results.UnprocessableEntity();
            }
        });
    }

    /// <summary>
    /// Tags a HUD document with its id, version and route; the route is "" for the root document.
    /// </summary>
    internal static void DocumentHeaders(HttpContext context, string id, string version, string route)
    {
        context.Response.Headers["X-DORVIDEX-Hud-Id"] = id;
        context.Response.Headers["X-DORVIDEX-Hud-Version"] = version;
        context.Response.Headers["X-DORVIDEX-Hud-Route"] = route;
    }

    /// <summary>
    /// Every call starts a new use in the store and returns the script tag that reports on it. id,
    /// route, version and epoch are HTML-encoded into data attributes. The defer attribute is added
    /// only when deferred is true.
    /// </summary>
    internal static string RegisterUse(HudPackageStore store, string id,
        string version, string epoch, string route = "", bool deferred = true)
    {
        var use = store.BeginUse(id, version);
        return $"<script src=\"/hud-browser/package-use.js\" " +
            $"data-dorvidex-use=\"{use}\" data-dorvidex-hud=\"{WebUtility.HtmlEncode(id)}\" " +
            $"data-dorvidex-route=\"{WebUtility.HtmlEncode(route)}\" " +
            $"data-dorvidex-version=\"{WebUtility.HtmlEncode(version)}\" " +
            $"data-dorvidex-epoch=\"{WebUtility.HtmlEncode(epoch)}\"" +
            $"{(deferred ? " defer" : "")}></script>";
    }

    /// <summary>
    /// Inserts the manager-bridge script after every opening head tag; HTML without a head tag gets
    /// the script in front. Manifest values and the routes JSON are HTML-encoded through H because
    /// they go into attributes.
    /// </summary>
    internal static string RegisterManager(string html, InstalledHud package, bool scoped)
    {
        string H(string text) => WebUtility.HtmlEncode(text);
        var routes = JsonSerializer.Serialize(package.Manifest.Subviews.Select(view => view.Route).Prepend(""));
        var script = $"<script src=\"/hud-browser/manager-bridge.js\" " +
            $"data-hud-id=\"{H(package.Manifest.Id)}\" data-hud-version=\"{H(package.Manifest.Version)}\" " +
            $"data-hud-root=\"/{H(package.UrlPath)}\" data-hud-routes=\"{H(routes)}\" " +
            $"data-hud-scoped=\"{(scoped ? "true" : "false")}\"></script>";
        return Regex.IsMatch(html, "<head\\b[^>]*>", RegexOptions.IgnoreCase)
            ? Regex.Replace(html, "<head\\b[^>]*>", m => m.Value + script, RegexOptions.IgnoreCase)
            : script + html;
    }
}
