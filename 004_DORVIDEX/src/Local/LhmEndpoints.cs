/*
 * Serves locally installed HUD packages whose manifest runtime is "lhm" to a browser. It also
 * serves a fixed clock script, a socket.io-style transport and a read-only data API built from the
 * cast library and live state. LhmRuntime lazily creates one LhmPolling per package id and
 * version, shares it across requests and disposes them all together. The socket.io and API routes
 * find their package from the mobile scope, or else from a same-host Referer whose path starts
 * with compat/huds/{id}/{version}. Package pages get a session cookie, security headers and a
 * bootstrapped HTML document; other assets are served from disk or as bytes transformed by
 * LhmPackage.BrowserContent.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using System.Text;
using System.Text.Json;

namespace DORVIDEX.Local
{
    public sealed class LhmRuntime : IAsyncDisposable
    {
        readonly LiveStateStore live;
        readonly HudPanelStore panels;
        readonly CastLibraryStore library;
        readonly HudConnections connections;
        /// <summary>
        /// Keyed by "id/version" with ordinal comparison; the dictionary itself is also the lock
        /// that guards it.
        /// </summary>
        readonly Dictionary<string, LhmPolling> transports;

        public LhmRuntime(LiveStateStore live, HudPanelStore panels, CastLibraryStore library, HudConnections connections)
        {
            this.live = live;
            this.panels = panels;
            this.library = library;
            this.connections = connections;
            transports = new Dictionary<string, LhmPolling>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Lookup and creation happen under one lock, so concurrent first requests for the same
        /// package share a single LhmPolling. For example, id "scoreboard" and version "1.2.0" give
        /// the key "scoreboard/1.2.0". Entries are only ever added here.
        /// </summary>
        internal LhmPolling Get(InstalledHud package)
        {
            lock (transports)
            {
                string key = package.Manifest.Id + "/" + package.Manifest.Version;
                if (!transports.TryGetValue(key, out LhmPolling value))
                    transports.Add(key, value = new LhmPolling(live, panels, package, library, connections));
                return value;
            }
        }

        public async ValueTask DisposeAsync()
        {
            LhmPolling[] all;
            // Copies the values under the lock and awaits disposal outside it, because C# does not
            // allow await inside a lock block.
            lock (transports) all = transports.Values.ToArray();
            foreach (var item in all) await item.DisposeAsync();
        }
    }

    public static class LhmEndpoints
    {
        static InstalledHud? Package(HttpContext context, HudPackageStore packages)
        {
            var scope = MobileHudWeb.Scope(context);
            // A scoped request returns its package only if it is an lhm package, and never falls
            // back to the Referer.
            if (scope != null)
                return scope.Package.Manifest.Runtime == "lhm"
                    ? scope.Package
                    : null;
            if (!Uri.TryCreate(context.Request.Headers.Referer, UriKind.Absolute, out var referer) ||
                referer.GetLeftPart(UriPartial.Authority) != "http://" + context.Request.Host)
                return null;
            var parts = referer.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 4 && parts[0] == "compat" && parts[1] == "huds"
                ? packages.List().SingleOrDefault(p => p.Manifest.Id == parts[2] && p.Manifest.Version == parts[3] && p.Manifest.Runtime == "lhm")
                : null;
        }

        public static void MapLhm(this WebApplication app)
        {
            app.MapGet("/hud-browser/lhm-clock.js",
                (HttpContext context, HudBrowserSession session) =>
                {
                    context.Response.Headers.CacheControl = "no-store";
                    // Do not allow Chromium's ORB/MIME sniffing to reinterpret
                    // the fixed script as something executable that it isn't.
                    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
                    // The session is checked first; a scoped caller whose package is not lhm then
                    // gets 403.
                    if (!session.Accepts(context)) return Results.Unauthorized();
                    var scope = MobileHudWeb.Scope(context);
                    if (scope != null && scope.Package.Manifest.Runtime != "lhm")
                        return Results.StatusCode(403);
                    // Any query string makes the request a 400 instead of returning the script.
                    return HttpMethods.IsGet(context.Request.Method) && !context.Request.QueryString.HasValue
                        ? Results.Content(LhmClockBootstrap.Script, "text/javascript", Encoding.UTF8)
                        : Results.BadRequest();
                });
            // The provider is built once and captured by the handler below, so the extra .otf
            // mapping applies to every package asset.
            var types = new FileExtensionContentTypeProvider();
            types.Mappings[".otf"] = "font/otf";
            app.MapGet("/compat/huds/{id}/{version}/{**path}", (string id, string version, string? path, HttpContext context,
                HudPackageStore packages, HudBrowserSession session) =>
            {
                var installed = packages.List().SingleOrDefault(p => p.Manifest.Id == id && p.Manifest.Version == version && p.Manifest.Runtime == "lhm");
	                // Its start is one destination, not the entire package
	                // tree. An obsolete release therefore cannot remain usable
	                // by merely being sent back under a shortened URL.
	                if (installed is null)
	                    return !String.IsNullOrEmpty(path) && path != "index.html"
	                        ? Results.NotFound()
	                        : Results.Redirect("/huds/" + id + "/" + context.Request.QueryString.ToString(), false, false);
                // Resolve yields a file path on disk, or null when the package has no such file.
                var resolved = packages.Resolve(id, version, path);
                if (resolved is null) return Results.NotFound();
                // media stays null for unknown extensions; the file responses below then fall back
                // to application/octet-stream.
                types.TryGetContentType(resolved, out var media);
                if (media == "text/html")
                {
                    // Only HTML documents check MayStart, so plain assets keep loading without
                    // that check.
                    if (!packages.MayStart(id, version)) return Results.StatusCode(403);
                    // A bare /compat/huds/abc/1.0 becomes /compat/huds/abc/1.0/?isProd=1, so
                    // relative asset URLs resolve inside the package directory; the redirect is
                    // neither permanent nor method-preserving.
                    if (!context.Request.Path.Value!.EndsWith('/') && String.IsNullOrEmpty(path))
                        return Results.Redirect(context.Request.Path + "/?isProd=1", false, false);

                    // The navigation credential is meant for this immediate bootstrap.
                    // The trusted local command channel already authorises the WebView.
                    if (MobileHudWeb.Scope(context) is null)
                        context.Response.Cookies.Append(HudBrowserSession.CookieName(context), session.Secret, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
                }
                // These headers, including the content security policy below, are set on every
                // served package file, not only on HTML.
                context.Response.Headers["Referrer-Policy"] = "same-origin";
                context.Response.Headers["X-Frame-Options"] = "SAMEORIGIN";
	                context.Response.Headers["X-Content-Type-Options"] = "nosniff";
	                context.Response.Headers["Content-Security-Policy"] =
	                    "default-src 'self'; script-src 'self'; " +
	                    "style-src 'self' 'unsafe-inline' https:; img-src 'self' data: blob: https:; " +
	                    "font-src 'self' data: https:; connect-src 'self'; object-src 'none'; " +
	                    "base-uri 'self'; frame-ancestors 'self'; form-action 'none'";
                if (media == "text/html")
                {
                    HudPackageEndpoints.DocumentHeaders(context, id, version, "");
                    context.Response.Headers.CacheControl = "no-store";
                    var document = File.ReadAllText(resolved);
                    // A token is registered only for unscoped browser sessions; when it is null,
                    // document + clientToken leaves the document unchanged.
                    var clientToken = MobileHudWeb.Scope(context) is null
                        ? HudPackageEndpoints.RegisterUse(packages, id, version, session.Epoch, "", true)
                        : null;
                    return Results.Content(LhmClockBootstrap.Document(document + clientToken, installed.Manifest.Name,
                        false, false, clientToken), "text/html", Encoding.UTF8);
                }
                try
                {
                    // A null result means the file needs no rewriting and is streamed from disk as
                    // is; InvalidDataException from the transform becomes 422.
                    var transformed = LhmPackage.BrowserContent(installed, resolved);
                    return transformed is null
                        ? Results.File(resolved, media ?? "application/octet-stream")
                        : Results.Bytes(transformed, media ?? "application/octet-stream");
                }
                catch (InvalidDataException)
                {
                    return Results.UnprocessableEntity();
                }
            });
            app.MapMethods("/socket.io/", ["GET", "POST"], async (HttpContext context, HudBrowserSession session,
                HudPackageStore packages, LhmRuntime runtime) =>
            {
                var hud = Package(context, packages);
                if (hud is null) { context.Response.StatusCode = 401; return; }
                // A request without a sid query starts a new connection, and only those are
                // checked against MayStart, so established connections continue.
                var opens = !context.Request.Query.ContainsKey("sid");
                if (opens && !packages.MayStart(hud.Manifest.Id, hud.Manifest.Version)) { context.Response.StatusCode = 403; return; }
                // Without a valid session, only an opening GET may proceed, and it receives the
                // session cookie before the transport handles it.
                if (!session.Accepts(context))
                {
                    if (!opens || !HttpMethods.IsGet(context.Request.Method)) { context.Response.StatusCode = 401; return; }
                    context.Response.Cookies.Append(HudBrowserSession.CookieName(context), session.Secret,
                        new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
                }
                // Every request for the same package id and version goes to the same shared
                // LhmPolling.
                await runtime.Get(hud).Handle(context);
            }).DisableAntiforgery();
            app.MapGet("/api/{**path}", (string path, HttpContext context, HudBrowserSession session,
                HudPackageStore packages, CastLibraryStore library, LiveStateStore live, HudPanelStore panels) =>
            {
                var hud = Package(context, packages);
                if (!session.Accepts(context) || hud is null) return Results.Unauthorized();
                // Image route: for example, huds/abc/1.0/intro/logo splits into [intro, logo],
                // which must name a declared panel and one of its Image inputs.
                var prefix = $"huds/{hud.Manifest.Id}/{hud.Manifest.Version}/";
                if (path.StartsWith(prefix, StringComparison.Ordinal))
                {
                    var kind = path[prefix.Length..].Split('/');
                    if (kind.Length != 2 || !hud.Panel.Any(s => s.Name == kind[0] && s.Inputs.Any(f => f.Name == kind[1] && f.Type == HudPanelFieldType.Image)))
                        return Results.NotFound();
                    var selected = panels.Load(hud.Manifest.Id, hud.Manifest.Version).Text(kind[0], kind[1]);
                    // Only values under /cast-media/ are served; [12..] strips that 12-character
                    // prefix before the library resolves the image.
                    var image = selected?.StartsWith("/cast-media/", StringComparison.Ordinal) == true ? library.ResolveImage(selected[12..]) : null;
                    context.Response.Headers.CacheControl = "no-store";
                    return image is null ? Results.NotFound() : Results.File(image, CastLibraryStore.ImageContentType(image));
                }
                // The library and live state are read on each request, so responses reflect the
                // current data.
                var data = library.Load();
                var state = live.Current;
                var current = LhmProjection.Match(state.ManagedMatch, state.Game, true);

                if (path == "match/current")
                    return Results.Json(current);
                if (path == "match")
                    return Results.Json(data.Matches.Select(m => LhmProjection.StoredMatch(m, data)).OfType<object>());
                if (path == "camera")
                    return Results.Json(new { type = "dorvidex-local", values = Array.Empty<object>() });
                if (path is "tournament" or "radar/maps" or "game-maps/cs2")
                    return Results.Json(Array.Empty<object>());
                if (path == "teams")
                    return Results.Json(data.Teams.Select(LhmProjection.TeamProfile));
                // This check must come before the teams/ prefix below; otherwise "logo/..." would
                // be looked up as a team id. [11..] strips "teams/logo/".
                if (path.StartsWith("teams/logo/", StringComparison.Ordinal))
                {
                    var team = data.Teams.FirstOrDefault(t => t.Id == path[11..]);
                    var image = team?.Logo?.StartsWith("/cast-media/", StringComparison.Ordinal) == true ? library.ResolveImage(team.Logo[12..]) : null;
                    return image is null ? Results.NotFound() : Results.File(image, CastLibraryStore.ImageContentType(image));
                }
                if (path.StartsWith("teams/", StringComparison.Ordinal))
                {
                    var team = data.Teams.FirstOrDefault(t => t.Id == path[6..]);
                    return team is null ? Results.NotFound() : Results.Json(LhmProjection.TeamProfile(team));
                }
                if (path == "players")
                {
                    // For example, steamids=1;2 filters to those two ids, while an empty or
                    // missing value returns every non-coach player.
                    var filter = context.Request.Query["steamids"].ToString().Split(';', StringSplitOptions.RemoveEmptyEntries);
                    return Results.Json(data.Players.Where(p => !p.IsCoach && (filter.Length == 0 || filter.Contains(p.SteamId))).Select(LhmProjection.PlayerProfile));
                }
                if (path.StartsWith("players/avatar/steamid/", StringComparison.Ordinal))
                    return Results.Json(new { url = data.Players.FirstOrDefault(p => p.SteamId == path["players/avatar/steamid/".Length..])?.Avatar ?? "", error = "" });
                return Results.NotFound();
            });
        }
    }
}
