/*
 * Builds loopback links for ten player-camera slots, 0 to 9, and serves each slot's HTML page only
 * to local, query-free requests from the same origin. Every response carries headers that limit
 * what the page may load and who may frame it. The dispose flag is read and written with Volatile,
 * so no scope is produced after Dispose.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DORVIDEX.Local;

public sealed partial class PlayercamObsSources : IDisposable
{
    private CastLibraryStore library;
    private Live.LiveStateStore live;
    private PlayercamLocalService cameras;
    private Live.Client.LocalSettings settings;
    private bool disposed;

    public PlayercamObsSources(CastLibraryStore library, Live.LiveStateStore live, PlayercamLocalService cameras, Live.Client.LocalSettings settings)
    {
        this.library = library;
        this.live = live;
        this.cameras = cameras;
        this.settings = settings;
    }

    /// <summary>
    /// Runs inside the library's current workspace and returns null once Dispose has set the flag.
    /// </summary>
    private Scope? CurrentScope() => library.InCurrentWorkspace(() =>
        Volatile.Read(ref disposed) ? null : new Scope(library.DataDirectory));

    public string? CreateSlotUrl(int slot)
    {
        // The range matches the single-digit route parser, so every link built here can be served.
        if (slot < 0 || slot > 9) throw new ArgumentOutOfRangeException(nameof(slot));
        int port = settings.Port;
        if (port < 1 || port > 65535) throw new InvalidOperationException("A valid loopback service port is required.");
        return settings.BaseUrl + "playercams/slot/" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Dispose() => Volatile.Write(ref disposed, true);

    private sealed record Scope(string Directory);
    internal sealed record SlotLease(int Slot);
}

public static partial class PlayercamObsEndpoints
{
    public static void MapPlayercamObs(this WebApplication app)
    {
        app.MapGet("/playercams/slot/{slot}", (string slot, HttpContext context) =>
        {
            // Any failed check answers 404 rather than 403, so the route looks absent, and any
            // query string is refused.
            if (!Local(context) || !PageFetch(context) || context.Request.QueryString.HasValue || !Slot(slot, out _))
                return Results.NotFound();
            // With X-Frame-Options gone, frame-ancestors 'self' in the policy below is the only
            // framing rule.
            context.Response.Headers.Remove("X-Frame-Options");
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; frame-src 'self'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'self'";
            // If the resource is not embedded, the answer is 404 even though the headers are
            // already set.
            Stream? html = typeof(PlayercamObsEndpoints).Assembly.GetManifestResourceStream("DORVIDEX.Local.PlayercamDirect.obs-slot.html");
            return html is null ? Results.NotFound() : Results.Stream(html, "text/html");
        });
        app.MapGet("/playercams/slot/watch/{slot}", Watch);
    }

    private static bool Local(HttpContext context)
    {
        IPAddress? address = context.Connection.RemoteIpAddress;
        return address is not null && IPAddress.IsLoopback(address) &&
            context.Request.Host.Host == "127.0.0.1" && context.Request.Scheme == "http";
    }

    /// <summary>
    /// A missing header reads as "", so clients that send none pass, while same-site and cross-site
    /// fetches are refused.
    /// </summary>
    private static bool PageFetch(HttpContext context) => context.Request.Headers["Sec-Fetch-Site"].ToString() is "" or "none" or "same-origin";
    private static bool Slot(string text, out int slot)
    {
        // "7" yields 7, while "07", "" or "a" yield -1 and fail.
        slot = text.Length == 1 && text[0] is >= '0' and <= '9' ? text[0] - '0' : -1;
        return slot >= 0;
    }

    private static async Task ObserveClose(System.Net.WebSockets.WebSocket socket, CancellationTokenSource lifetime)
    {
        // Reads a single byte only to learn when the peer closes. The lifetime is cancelled in
        // every case, which releases whatever else waits on it.
        try { await socket.ReceiveAsync(new byte[1].AsMemory(), lifetime.Token); }
        catch (Exception exception) when (exception is OperationCanceledException or System.Net.WebSockets.WebSocketException) { }
        finally { lifetime.Cancel(); }
    }
}
