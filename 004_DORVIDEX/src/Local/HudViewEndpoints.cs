/*
 * Maps GET routes that return a HUD's view state as JSON, along with the browser scripts that
 * consume it. Read serves two paths with the same checks in a fixed order: the session is checked
 * first, then whether the package is listed, then whether its start is blocked. Script bodies come
 * from embedded assembly resources. The view script is read once and cached, while the SignalR
 * client and the bridge script are opened on each request.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public static class HudViewEndpoints
{
    /// <summary>
    /// The resource is read on first access to ViewScript. A missing resource surfaces as
    /// InvalidOperationException there, not at startup.
    /// </summary>
    private static readonly Lazy<string> viewScript = new(() =>
    {
        using var stream = typeof(HudViewEndpoints).Assembly.GetManifestResourceStream(
            "DORVIDEX.Local.hud-manager-view.js") ??
            throw new InvalidOperationException(
                "The HUD manager browser integration is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    public static string ViewScript => viewScript.Value;
    public static void MapHudViews(this WebApplication app)
    {
        static IResult Read(
            string id,
            string version,
            HttpContext context,
            HudBrowserSession session,
            HudViewStore views,
            HudPackageStore packages)
        {
            // The session is checked before any package lookup, so an unaccepted caller gets 401
            // whether or not the HUD exists.
            if (!session.Accepts(context)) return Results.Unauthorized();
            if (!packages.List().Any(p =>
                    p.Manifest.Id == id && p.Manifest.Version == version))
            {
                return Results.NotFound();
            }
            var blockedBy = packages.StartBlockReason(id, version);
            if (blockedBy is not null)
            {
                // The block reason is returned as plain text: 409 when HasAccess is true for the
                // id, otherwise 403.
                return Results.Text(blockedBy, statusCode: packages.HasAccess(id) ? 409 : 403);
            }
            // Only a listed, unblocked id/version reaches this point; the view is serialized with
            // the HudPanelSchema.Json options.
            return Results.Json(views.View(id, version), HudPanelSchema.Json);
        }
        app.MapGet("/hud-browser/view/{id}/{version}", Read);
        app.MapGet("/hud-browser/streamdeck-view/{id}/{version}", Read);
        app.MapGet("/hud-browser/signalr.js", (HttpContext context) =>
        {
            // The nosniff header keeps browsers from treating the streamed body as anything but
            // the declared JavaScript type.
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            return Results.Stream(
                typeof(HudViewEndpoints).Assembly.GetManifestResourceStream(
                    "DORVIDEX.Local.signalr.js") ??
                    throw new InvalidOperationException(
                        "The local SignalR browser client is missing."),
                "text/javascript");
        });
        app.MapGet("/hud-browser/view.js", () =>
            Results.Text(ViewScript, "text/javascript"));
        // Both script paths return the same cached text, matching the two view routes that Read
        // serves.
        app.MapGet("/hud-browser/streamdeck-view.js", () =>
            Results.Text(ViewScript, "text/javascript"));
        app.MapGet("/hud-browser/manager-bridge.js", (
            HttpContext context,
            HudBrowserSession session) =>
        {
            if (!session.Accepts(context)) return Results.Unauthorized();
            // Any request that carries a query string gets 400, so the bridge is served only at
            // its bare path after the session check.
            if (context.Request.QueryString.HasValue) return Results.BadRequest();
            using var stream = typeof(HudViewEndpoints).Assembly.GetManifestResourceStream(
                "DORVIDEX.Local.hud-manager-bridge.js") ??
                throw new InvalidOperationException(
                    "The HUD manager document bridge is missing.");
            using var reader = new StreamReader(stream);
            return Results.Text(
                reader.ReadToEnd(),
                "text/javascript");
        });
    }
}
