/*
 * Builds the local web host without starting it. It reads the data directory, port and freshness
 * thresholds from configuration, registers shared singletons and hosted workers, and binds Kestrel
 * to the loopback address only. A single inline middleware runs ahead of WebSockets and routing,
 * so every request passes through it first. That middleware checks the caller's address and Host
 * header, the Origin header, and per-path credentials. Create then maps endpoints, hubs and Razor
 * components, writes the GSI config file into the data directory, and returns the app.
 * HudConnections keeps a concurrent set of connection ids.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Antiforgery;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live.Client;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local.Components;
using DORVIDEX.Maui;

namespace DORVIDEX.Local;

public static class LocalHost
{
    /// <summary>
    /// Each optional argument replaces a default registration when it is non-null, so a caller can
    /// share one CastLibraryStore or supply its own clock and capture implementations; when an
    /// argument is null, the default below is used.
    /// </summary>
    public static Microsoft.AspNetCore.Builder.WebApplication Create(string[] args, CastLibraryStore? sharedLibrary = null, TimeProvider? clock = null, IPlayercamBrowserTransport? browserCameraTransport = null, IUsbCameraCapture? usbCameraCapture = null, INdiCameraCapture? ndiCameraCapture = null, INetworkCameraCapture? networkCameraCapture = null)
    {
        var options = new Microsoft.AspNetCore.Builder.WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(LocalHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory
        };
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(options);
        builder.Services.AddSingleton(clock ?? TimeProvider.System);
        // A configured DorvidexLocal:DataDirectory takes precedence; otherwise
        // LocalSettings.DefaultDirectory is used for every path built below.
        var directory = builder.Configuration["DorvidexLocal:DataDirectory"] ?? LocalSettings.DefaultDirectory;
        // The file is added after the builder's default sources, so its keys override earlier ones
        // with the same name; a missing file is tolerated, and edits are picked up without a
        // restart.
        builder.Configuration.AddJsonFile(Path.Combine(directory, "default-hud.json"), optional: true, reloadOnChange: true);
        builder.Services.Configure<DefaultHudOptions>(builder.Configuration.GetSection("DefaultHud"));
        // The configured port (default 5085) goes into LoadOrCreate, and the returned settings
        // later supply the listen port, BaseUrl, HudToken and GsiConfig.
        var settings = LocalSettings.LoadOrCreate(directory, builder.Configuration.GetValue("DorvidexLocal:Port", 5085));
        var stale = builder.Configuration.GetValue("DorvidexLocal:StaleSeconds", 15);
        var disconnected = builder.Configuration.GetValue("DorvidexLocal:DisconnectedSeconds", 45);
        // The defaults 15 and 45 pass; stale 0 fails, and stale 15 with disconnected 15 also
        // fails, because disconnected must be strictly greater.
        if (stale < 1 || disconnected <= stale) throw new InvalidOperationException("Invalid freshness thresholds.");
        builder.WebHost.ConfigureKestrel(o =>
        {
            // IPAddress.Loopback is the IPv4 loopback address, so other machines cannot reach the
            // socket; the middleware below still rechecks the remote address.
            o.Listen(IPAddress.Loopback, settings.Port);
            // The 1 MiB body cap applies to every request, including GSI posts to /gsi.
            o.Limits.MaxRequestBodySize = 1024 * 1024;
        });
        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton(_ => new HlaeCameraControl(Path.Combine(directory, "ralrolia")));
        // The controller takes HlaeCameraControl from the container, so it shares the single
        // instance registered above, and both use the same "ralrolia" subdirectory.
        builder.Services.AddSingleton(s => new RalroliaController(s.GetRequiredService<LiveStateStore>(), s.GetRequiredService<HlaeCameraControl>(), Path.Combine(directory, "ralrolia")));
        builder.Services.AddSingleton(new StreamDeckAccess(directory, settings.BaseUrl));
        builder.Services.AddSingleton<StreamDeckControl>();
        builder.Services.AddSingleton<HudOverlayOutput>();
        builder.Services.AddSingleton<HudViewStore>();
        builder.Services.AddSingleton<HudViewManager>();
        builder.Services.AddSingleton<HudSessionStreamV3>();
        builder.Services.AddSingleton<MobileHudPreview>();
        builder.Services.AddSingleton<MobileHudWeb>();
        builder.Services.AddSingleton<MobileObserverMap>();
        // The workspace store is shared with MapDataStore — a second instance would
        // hold its own cached state and save with a stale token, rejecting every
        // save thereafter.
        builder.Services.AddSingleton(sharedLibrary ?? new CastLibraryStore(directory));
        builder.Services.AddSingleton<PlayercamLocalService>();
        builder.Services.AddSingleton<PlayercamObsSources>();
        // Supplied instances are registered as-is; each default is built by a factory, which runs
        // on first resolution.
        if (browserCameraTransport is not null) builder.Services.AddSingleton(browserCameraTransport);
        else builder.Services.AddSingleton<IPlayercamBrowserTransport>(services => new PlayercamReceiverProcess(services.GetRequiredService<LocalSettings>()));
        if (usbCameraCapture is not null) builder.Services.AddSingleton(usbCameraCapture);
        else builder.Services.AddSingleton<IUsbCameraCapture>(_ => new UsbCameraCapture(Path.Combine(directory, "usb-capture-browser")));
        if (ndiCameraCapture is not null) builder.Services.AddSingleton(ndiCameraCapture);
        else builder.Services.AddSingleton<INdiCameraCapture>(_ => new NdiCameraCapture(Path.Combine(directory, "ndi-capture-browser")));
        if (networkCameraCapture is not null) builder.Services.AddSingleton(networkCameraCapture);
        else builder.Services.AddSingleton<INetworkCameraCapture, NetworkCameraCapture>();
        builder.Services.AddSingleton<LocalCameraSourceService>();
        builder.Services.AddSingleton<CameraPlaybackProjection>();
        builder.Services.AddSingleton(s => new Recordings.MatchRecordingService(directory, s.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Recordings.MatchRecordingService>>()));
        // Resolving the already-registered singleton makes the host start and stop the same
        // MatchRecordingService instance that LiveStateStore receives.
        builder.Services.AddHostedService(s => s.GetRequiredService<Recordings.MatchRecordingService>());
        builder.Services.AddSingleton<ActiveHudPresentation>();
        builder.Services.AddHostedService<HlaePresentationWorker>();
        builder.Services.AddSingleton(new HudPackageStore(directory));
        builder.Services.AddSingleton<HudBrowserSession>();
        builder.Services.AddSingleton<LhmRuntime>();
        builder.Services.AddSingleton(s => new HudPanelStore(s.GetRequiredService<HudPackageStore>(), s.GetRequiredService<CastLibraryStore>(), directory));
        // The State pane's "Custom data (spreadsheet)" source reads the same workspace
        // the Sheets editor writes, so bind it to the state store at registration
        // rather than reaching back across the assembly boundary.
        builder.Services.AddSingleton(services =>
        {
            // The stale and disconnected values validated above are captured here and turned into
            // seconds-based TimeSpans.
            var state = new LiveStateStore(services.GetRequiredService<TimeProvider>(), TimeSpan.FromSeconds(stale), TimeSpan.FromSeconds(disconnected), services.GetRequiredService<Recordings.MatchRecordingService>());
            var library = services.GetRequiredService<CastLibraryStore>();
            // The library snapshot and its data directory are pushed into the state store inside
            // InCurrentWorkspace, before the factory returns the store, so the first consumer
            // already sees library data.
            library.InCurrentWorkspace(() =>
            {
                state.UpdateLibrary(library.Load(), library.DataDirectory);
                return true;
            });
            return state;
        });
        builder.Services.AddSingleton<LiveFeed>();
        builder.Services.AddSingleton<HudConnections>();
        builder.Services.AddSingleton<GsiMatchConsumer>();
        builder.Services.AddHostedService<FreshnessWorker>();
        builder.Services.AddHostedService(services =>
        {
            // Discarding these results still forces both singletons to be constructed whenever
            // this hosted service is created.
            _ = services.GetRequiredService<LocalCameraSourceService>();
            _ = services.GetRequiredService<CameraPlaybackProjection>();
            return new PlayercamContextWorker(services.GetRequiredService<LiveStateStore>(), services.GetRequiredService<PlayercamLocalService>());
        });
        builder.Services.AddSignalR(options =>
        {
            options.EnableDetailedErrors = false;
            // A client's hub invocations run one at a time; it cannot have two in flight at once.
            options.MaximumParallelInvocationsPerClient = 1;
        });
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();

        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            var remote = context.Connection.RemoteIpAddress;
            // The Host check uses the host name without the port. A loopback request with Host
            // "localhost:5085" passes, while the same request carrying a machine or LAN name gets
            // 403.
            if (remote is null || !IPAddress.IsLoopback(remote) ||
                context.Request.Host.Host is not ("127.0.0.1" or "localhost"))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            var origin = context.Request.Headers.Origin.ToString();
            if (origin.Length > 0 && origin != $"http://{context.Request.Host}")
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            // These headers are set before the per-path credential checks, so 401 responses carry
            // them too.
            context.Response.Headers["X-Frame-Options"] = "DENY";
            context.Response.Headers.CacheControl = "no-store";
            // StartsWithSegments matches whole segments, so "/integrations/streamdeck/x" is
            // checked but "/integrations/streamdeckx" is not.
            if (context.Request.Path.StartsWithSegments("/integrations/streamdeck") &&
                !context.RequestServices.GetRequiredService<StreamDeckAccess>().Accepts(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // Browser HUD paths, including the panel and recording hubs under /hud-live, use
            // HudBrowserSession instead of the bearer token.
            if (context.Request.Path.StartsWithSegments("/hud-live") &&
                !context.RequestServices.GetRequiredService<HudBrowserSession>().Accepts(context))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            // This covers the /live/v2 and /live/v3 hubs, /state/v2 and /state/v3, and
            // /diagnostics/v2/gsi. "/hud-live" is not matched, because "/live" must be the first
            // segment.
            if (context.Request.Path.StartsWithSegments("/live") ||
                context.Request.Path.StartsWithSegments("/state") ||
                context.Request.Path.StartsWithSegments("/diagnostics"))
            {
                var authorization = context.Request.Headers.Authorization.ToString();
                // The scheme match is case-sensitive, and [7..] strips the seven characters of
                // "Bearer " before the constant-time compare.
                if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) ||
                    !TokenMatches(authorization[7..], settings.HudToken))
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next();
        });
        app.UseWebSockets();
        app.UseMobileHudWeb();
        app.UseMobileObserverMap();
        app.UseRouting();
        app.UseAntiforgery();
        app.MapHudPackages();
        app.MapPlayercamLocal();
        app.MapPlayercamObs();
        app.MapStreamDeck();
        app.MapMobileHudPreview();
        app.MapMobileHudWeb();
        app.MapMobileObserverMap();
        app.MapLhm();
        app.MapHub<DORVIDEX.Local.HudPanelHub>("/hud-live/panels");
        // /hlae, /health and the embedded asset routes have no credential check beyond the
        // loopback, Host and Origin rules.
        app.MapGet("/hlae/radar", (Microsoft.AspNetCore.Http.HttpContext context, LiveStateStore store) => RadarEndpoint.Handle(context, store));
        app.MapGet("/hlae/control", (Microsoft.AspNetCore.Http.HttpContext context, HlaeCameraControl camera) => camera.HandleAsync(context));
        app.MapGet("/diagnostics/v2/gsi", (LiveStateStore store) => store.Current.Game?.SourceBlocks);
        app.MapGet("/health", () => Results.Text("DORVIDEX Local ready"));
        app.MapGet("/interface-language.js", () => Results.Stream(typeof(LocalHost).Assembly.GetManifestResourceStream("DORVIDEX.Local.interface-language.js")!, "text/javascript"));
        app.MapGet("/state/v2", (LiveStateStore store) => store.Current);
        app.MapGet("/state/v3", (LiveStateStore store) => HudV3Diff.Create(null, store.Current));
        // This endpoint is exempt from the antiforgery middleware, so plain JSON POSTs without a
        // token are accepted.
        app.MapPost("/gsi", async (HttpRequest request, LiveStateStore store, GsiMatchConsumer consumer, CancellationToken token) =>
        {
            try
            {
                // Input nested deeper than 32 levels throws a JsonException, which the handler
                // below turns into a 400.
                using var document = await System.Text.Json.JsonDocument.ParseAsync(request.Body, new JsonDocumentOptions { MaxDepth = 32 }, token);
                var state = GsiParser.Parse(document.RootElement);
                // When the consumer declines the parsed state, the response is 409, not 200.
                return consumer.Accept(state)
                    ? Results.Ok()
                    : Results.Conflict(new { error = "Older source timestamp ignored." });
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException or FormatException)
            {
                // Only JSON and format errors are caught; they mark a rejection on the store
                // before the 400 is returned, and any other exception propagates.
                store.Reject();
                return Results.BadRequest(new { error = "Invalid CS2 GSI payload." });
            }
        }).DisableAntiforgery();
        app.MapHub<LiveHub>("/live/v2");
        app.MapHub<LiveV3Hub>("/live/v3");
        // This hub allows only the WebSockets transport, so clients that cannot open a WebSocket
        // cannot connect.
        app.MapHub<DORVIDEX.Local.Recordings.HudRecordingHub>("/hud-live/recordings",
            o => o.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets);
        app.MapGet("/local.css", () => Results.Stream(typeof(LocalHost).Assembly.GetManifestResourceStream("DORVIDEX.Local.local.css")!, "text/css"));
        // The Blazor client is embedded so browsers cannot contradict the verified pin.
        app.MapGet("/_framework/blazor.web.js", () => Results.Stream(typeof(LocalHost).Assembly.GetManifestResourceStream("DORVIDEX.Local.blazor.web.js")!, "text/javascript"));
        app.MapRazorComponents<Components.App>().AddInteractiveServerRenderMode();
        // The config file is rewritten on every Create call, replacing any existing copy, before
        // the app is started.
        File.WriteAllText(Path.Combine(directory, "gamestate_integration_dorvidex.cfg"), settings.GsiConfig);
        return app;
    }

    /// <summary>
    /// A null value fails at once. FixedTimeEquals returns false on a byte-length mismatch, and for
    /// equal lengths its timing does not depend on where the bytes differ.
    /// </summary>
    private static bool TokenMatches(string? supplied, string expected) =>
        supplied is not null && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(supplied), System.Text.Encoding.UTF8.GetBytes(expected));
}

/// <summary>
/// Tracks connection ids in a concurrent set, using the dictionary's keys with ignored byte values,
/// so it can be used from concurrent hub callbacks.
/// </summary>
public sealed class HudConnections
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> connections = new();

    public int Count => connections.Count;
    public event Action? Connected;

    public void Add(string id)
    {
        // Connected fires only when the id is new; adding a duplicate id raises nothing, and
        // handlers run synchronously on the caller's thread.
        if (connections.TryAdd(id, 0)) Connected?.Invoke();
    }

    /// <summary>
    /// Removing an unknown id does nothing, and removal raises no event.
    /// </summary>
    public void Remove(string id) => connections.TryRemove(id, out _);
}
