/*
 * Runs an HTTPS Kestrel server that relays remote requests to a local desktop service, whose base
 * URL and bearer token are read through LocalConnection.ReadAsync from settings.ConnectionPath on
 * each forwarded call. Create builds the app and its shared HttpClients and concurrency
 * semaphores, registers their disposal on ApplicationStopped, and routes every request to
 * HandleRequest. HUD preview calls go through ForwardPreview, and HUD web and observer-map traffic
 * go through two HudWebRelay instances. Requests are checked first (path shape, method, body size,
 * JSON shape), then take a non-blocking slot, then are forwarded under a linked timeout. Failures
 * become JSON error replies, or an aborted connection once a response has begun.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace Dorvidex.RemoteBridge;

internal static partial class BridgeServer
{
    /// <summary>
    /// Also used as Kestrel's MaxRequestBodySize in Create, so it caps every request body the
    /// server accepts, not only commands.
    /// </summary>
    internal const int MaximumCommandBytes = 96 * 1024 * 1024;
    internal const int MaximumStateBytes = 96 * 1024 * 1024;
    internal const int MaximumImageBytes = 4 * 1024 * 1024;
    internal const int MaximumReplyBytes = 1024 * 1024;
    /// <summary>
    /// Reused as the cap for preview and HUD open bodies, for error or non-success replies, and as
    /// the per-receive buffer size in CopySocket.
    /// </summary>
    internal const int MaximumPreviewOpenBytes = 16 * 1024;
    internal const int MaximumPreviewFrameBytes = 18 * 1024 * 1024;
    private const string StatePath = "/integrations/streamdeck/state";
    private const string CommandPath = "/integrations/streamdeck/command";
    private const string PreviewOpenPath = "/integrations/streamdeck/hud-preview/open";
    /// <summary>
    /// Caps POST bodies for HUD content requests, and also caps each client-to-desktop WebSocket
    /// message and sets the CopyBounded buffer size.
    /// </summary>
    internal const int MaximumWebRequestBytes = 64 * 1024;
    /// <summary>
    /// Applies only to successful HUD content responses. Other replies stay under
    /// MaximumPreviewOpenBytes.
    /// </summary>
    internal const int MaximumWebResponseBytes = 128 * 1024 * 1024;
    internal const int MaximumWebSocketReplyBytes = 96 * 1024 * 1024;
    /// <summary>
    /// Both prefixes end in a slash, so appending "open" gives the relay's open endpoint and
    /// CanonicalPath can test raw targets with a plain ordinal StartsWith.
    /// </summary>
    private const string WebPrefix = "/integrations/streamdeck/hud-web/";
    private const string ObserverPrefix =
        "/integrations/streamdeck/observer-map/";
    /// <summary>
    /// The \A and \z anchors force a whole-string match; unlike $, \z also rejects a trailing
    /// newline. The file name must be letters, digits, underscore or hyphen with a png, jpg, jpeg
    /// or webp extension.
    /// </summary>
    [GeneratedRegex(
        @"\A/integrations/streamdeck/media/[A-Za-z0-9_-]+\.(png|jpe?g|webp)\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex MediaPath();
    /// <summary>
    /// Accepts only the listed map names, each followed by exactly "logo" or "background", with
    /// nothing after it.
    /// </summary>
    [GeneratedRegex(
        @"\A/integrations/streamdeck/map-art/(de_ancient|de_anubis|de_cache|de_dust2|de_inferno|de_mirage|de_nuke|de_overpass|de_train|de_vertigo|cs_italy|cs_office)/(logo|background)\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex MapArtPath();
    /// <summary>
    /// A session id is exactly 32 lowercase hex characters. Uppercase hex or any other length does
    /// not match.
    /// </summary>
    [GeneratedRegex(
        @"\A/integrations/streamdeck/hud-preview/[0-9a-f]{32}/(frame|close)\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex PreviewPath();

    /// <summary>
    /// Public entry point that wraps the raw token in a RemoteSessionAccess and hands off to the
    /// internal overload, which does all the setup.
    /// </summary>
    public static WebApplication Create(
        BridgeSettings settings,
        X509Certificate2 certificate,
        string remoteToken)
    {
        return Create(
            settings,
            certificate,
            new RemoteSessionAccess(remoteToken));
    }

    internal static WebApplication Create(
        BridgeSettings settings,
        X509Certificate2 certificate,
        RemoteSessionAccess access)
    {
        // The slim builder starts with fewer default services. The empty Args keeps command-line
        // values out of configuration.
        var builder = WebApplication.CreateSlimBuilder(
            new WebApplicationOptions
            {
                Args = [],
                ApplicationName = typeof(BridgeServer).Assembly.FullName!
            });
        // Removing all providers means nothing is logged by the framework.
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(server =>
        {
            server.AddServerHeader = false;
            // Kestrel rejects larger bodies with BadHttpRequestException while they are read. The
            // forwarders map that exception to 413.
            server.Limits.MaxRequestBodySize =
                MaximumCommandBytes;
            server.Limits.MaxRequestLineSize = 2048;
            server.Limits.MaxRequestHeadersTotalSize = 8192;
            server.Limits.RequestHeadersTimeout =
                TimeSpan.FromSeconds(10);
            // When AllInterfaces is set, the server listens on every address and ListenAddress is
            // ignored. The early return skips the single-address Listen below. Both branches serve
            // HTTPS only, with the supplied certificate.
            if (settings.AllInterfaces)
            {
                server.ListenAnyIP(settings.Port, endpoint =>
                {
                    endpoint.UseHttps(certificate);
                });
                return;
            }

            server.Listen(settings.ListenAddress, settings.Port, endpoint =>
            {
                endpoint.UseHttps(certificate);
            });
        });
        // Redirects, proxies, cookies and decompression are all off, so upstream bytes and status
        // codes pass through as sent. The infinite Timeout leaves every deadline to the per-call
        // linked tokens. HttpClient's default 100-second limit would otherwise cut calls short.
        builder.Services.AddSingleton<HttpClient>(_ => new HttpClient(
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                AutomaticDecompression =
                    DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(3),
                MaxConnectionsPerServer = 4
            })
        {
            Timeout = Timeout.InfiniteTimeSpan
        });
        var app = builder.Build();
        var client = app.Services.GetRequiredService<HttpClient>();
        // A separate client with its own connection cap of 3, built outside the container, so it
        // is disposed explicitly when the app stops.
        var previewClient = new HttpClient(
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                AutomaticDecompression =
                    DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(3),
                MaxConnectionsPerServer = 3
            })
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        app.Lifetime.ApplicationStopped.Register(previewClient.Dispose);
        // Concurrency budgets, used with WaitAsync(0) so that excess requests fail at once instead
        // of queueing: 4 general slots, 2 preview slots and 1 preview-close slot.
        var active = new SemaphoreSlim(4, 4);
        var previewActive = new SemaphoreSlim(2, 2);
        var previewCloseActive = new SemaphoreSlim(1, 1);
        app.Lifetime.ApplicationStopped.Register(active.Dispose);
        app.Lifetime.ApplicationStopped.Register(previewActive.Dispose);
        app.Lifetime.ApplicationStopped.Register(
            previewCloseActive.Dispose);
        app.Lifetime.ApplicationStopped.Register(access.Dispose);
        // Two relays share the settings and the revocation and stopping tokens. The observer flag
        // switches the path prefix, the content allowlist and the open-target validation.
        var web = new HudWebRelay(
            settings,
            access.Revocation,
            app.Lifetime.ApplicationStopping);
        app.Lifetime.ApplicationStopped.Register(web.Dispose);
        var observer = new HudWebRelay(
            settings,
            access.Revocation,
            app.Lifetime.ApplicationStopping,
            observer: true);
        app.Lifetime.ApplicationStopped.Register(observer.Dispose);
        // KeepAliveInterval makes the server send ping frames every 15 seconds on accepted
        // downstream sockets.
        app.UseWebSockets(new WebSocketOptions
        {
            KeepAliveInterval = TimeSpan.FromSeconds(15)
        });
        // Terminal handler: every request, whatever its path, goes to HandleRequest together with
        // the shared clients, semaphores and relays built above.
        app.Run(context => HandleRequest(
            context,
            settings,
            access,
            client,
            previewClient,
            active,
            previewActive,
            previewCloseActive,
            web,
            observer));
        return app;
    }
    /// <summary>
    /// Relays one HUD preview call: open (POST with a JSON target), frame (GET) or close (POST with
    /// an empty body), chosen by the two flags. Each call takes a slot from the supplied semaphore
    /// and holds it until the reply is written or mapped to an error.
    /// </summary>
    private static async Task ForwardPreview(
        HttpContext context,
        HttpClient client,
        BridgeSettings settings,
        bool open,
        bool frame,
        SemaphoreSlim slots)
    {
        // The content type is checked before a slot is taken, so a wrong-typed open never occupies
        // capacity. A missing or unparsable Content-Type also yields 415.
        if (open && (!System.Net.Http.Headers.MediaTypeHeaderValue
                .TryParse(
                    context.Request.ContentType,
                    out var requestType) ||
            requestType.MediaType != "application/json"))
        {
            await Fail(
                context,
                StatusCodes.Status415UnsupportedMediaType,
                "A JSON preview target is required.");
            return;
        }
        // A zero timeout makes this a try-acquire. Only after it succeeds does the try/finally
        // below release the slot, so the early returns above must not release.
        if (!await slots.WaitAsync(0, context.RequestAborted))
        {
            await Fail(
                context,
                StatusCodes.Status429TooManyRequests,
                "HUD preview is busy.");
            return;
        }
        using var timeout = CancellationTokenSource
            .CreateLinkedTokenSource(context.RequestAborted);
        // Deadlines are 40 seconds for open, 15 for frame and 5 for close. They are linked to
        // client abort, which lets the catches tell a timeout apart from a client that went away.
        timeout.CancelAfter(TimeSpan.FromSeconds(
            open
                ? 40
                : frame
                    ? 15
                    : 5));
        try
        {
            // Holds the upstream status while forwarding. Each catch overwrites it with a code
            // from 1 to 6 that selects the error reply in the switch, and every success path
            // returns before the switch.
            var status = 0;
            try
            {
                byte[]? body = null;
                if (open)
                {
                    var length = context.Request.ContentLength;
                    // The declared length is checked first to fail early. A null length, as with
                    // chunked bodies, falls through to the bounded read, which enforces the same
                    // cap while reading.
                    if (length is > MaximumPreviewOpenBytes)
                        throw new PayloadTooLargeException();
                    body = await BoundedBytes.ReadAsync(
                        context.Request.Body,
                        MaximumPreviewOpenBytes,
                        timeout.Token);
                    // Malformed JSON throws JsonException, which becomes status 1 and a 400.
                    using var json = JsonDocument.Parse(body);
                    if (!ValidPreviewTarget(json.RootElement))
                    {
                        await Fail(
                            context,
                            StatusCodes.Status400BadRequest,
                            "A current installed HUD target is required.");
                        return;
                    }
                }
                else if (!frame && (context.Request.ContentLength > 0 ||
                    await context.Request.Body.ReadAsync(
                        new byte[1],
                        timeout.Token) != 0))
                {
                    await Fail(
                        context,
                        StatusCodes.Status400BadRequest,
                        "Closing a preview requires an empty body.");
                    return;
                }

                var connection = await LocalConnection.ReadAsync(
                    settings.ConnectionPath,
                    timeout.Token);
                // The incoming path is resolved against the local base URL. Because it is an
                // absolute path, it replaces any path the base URL had.
                using var request = new HttpRequestMessage(
                    frame ? HttpMethod.Get : HttpMethod.Post,
                    new Uri(
                        connection.BaseUrl,
                        context.Request.Path.Value));
                // The remote caller's credentials are not passed on. The upstream call
                // authenticates only with the token read from the local connection file.
                request.Headers.Authorization =
                    new System.Net.Http.Headers.
                        AuthenticationHeaderValue(
                            "Bearer",
                            connection.Token);
                if (body is not null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType =
                        new System.Net.Http.Headers.
                            MediaTypeHeaderValue(
                                "application/json");
                }
                // ResponseHeadersRead returns as soon as headers arrive, so the status and length
                // checks below run before any body is buffered.
                using var response = await client.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token);
                status = (int)response.StatusCode;
                // Since redirects are not followed, a 3xx reaches here and is turned into 502
                // rather than passed to the caller.
                if (status is >= 300 and < 400)
                {
                    await Fail(
                        context,
                        StatusCodes.Status502BadGateway,
                        "HUD preview response unavailable.");
                    return;
                }
                // Only a close may answer 204 with no body. For open and frame, a 204 falls to the
                // JSON content-type check and becomes 502.
                if (!open && !frame &&
                    response.StatusCode == HttpStatusCode.NoContent)
                {
                    context.Response.StatusCode =
                        StatusCodes.Status204NoContent;
                    return;
                }
                if (response.Content.Headers.ContentType?.MediaType !=
                    "application/json")
                {
                    await Fail(
                        context,
                        StatusCodes.Status502BadGateway,
                        "HUD preview response unavailable.");
                    return;
                }
                // Only a successful frame may be as large as 18 MiB. Open replies, close replies
                // and any error body are capped at 16 KiB.
                var maximumReply = frame && response.IsSuccessStatusCode
                    ? MaximumPreviewFrameBytes
                    : MaximumPreviewOpenBytes;
                var upstreamLength =
                    response.Content.Headers.ContentLength;
                if (upstreamLength > maximumReply)
                    throw new UpstreamTooLargeException();
                using var content = await response.Content
                    .ReadAsStreamAsync(timeout.Token);
                byte[] reply;
                try
                {
                    // BoundedBytes reports overflow with PayloadTooLargeException. Rethrowing it
                    // as UpstreamTooLargeException makes an oversized upstream reply a 502 instead
                    // of the 413 meant for oversized requests.
                    reply = await BoundedBytes.ReadAsync(
                        content,
                        maximumReply,
                        timeout.Token);
                }
                catch (PayloadTooLargeException)
                {
                    throw new UpstreamTooLargeException();
                }
                // The reply is fully buffered before anything is written, so an oversize or
                // timeout found during the read can still produce a clean error status.
                context.Response.StatusCode =
                    (int)response.StatusCode;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength = reply.Length;
                await context.Response.Body.WriteAsync(
                    reply,
                    context.RequestAborted);
                return;
            }
            catch (JsonException)
            {
                status = 1;
            }
            catch (PayloadTooLargeException)
            {
                status = 2;
            }
            catch (BadHttpRequestException)
            {
                status = 3;
            }
            catch (UpstreamTooLargeException)
            {
                status = 4;
            }
            catch (OperationCanceledException) when
                (!context.RequestAborted.IsCancellationRequested)
            {
                status = 5;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception) when (
                exception is IOException or HttpRequestException
                    or UnauthorizedAccessException
                    or InvalidOperationException)
            {
                status = 6;
            }
            // Codes 2 and 3 share one reply: 2 is the bridge's own size check, and 3 is Kestrel's
            // body limit surfacing as BadHttpRequestException.
            switch (status)
            {
                case 1:
                    await Fail(
                        context,
                        StatusCodes.Status400BadRequest,
                        "Invalid HUD preview target.");
                    break;
                case 2:
                    await Fail(
                        context,
                        StatusCodes.Status413PayloadTooLarge,
                        "HUD preview request exceeds the limit.");
                    break;
                case 3:
                    await Fail(
                        context,
                        StatusCodes.Status413PayloadTooLarge,
                        "HUD preview request exceeds the limit.");
                    break;
                case 4:
                    await Fail(
                        context,
                        StatusCodes.Status502BadGateway,
                        "HUD preview frame exceeds the limit.");
                    break;
                case 5:
                    await Fail(
                        context,
                        StatusCodes.Status504GatewayTimeout,
                        "HUD preview timed out.");
                    break;
                case 6:
                    await Fail(
                        context,
                        StatusCodes.Status502BadGateway,
                        "HUD preview unavailable.");
                    break;
            }
        }
        finally
        {
            // Runs on every path after the slot was taken, including the early returns inside the
            // try and exceptions that escape the catches.
            slots.Release();
        }
    }
    /// <summary>
    /// Accepts an object with exactly the five listed properties, each a string. Remove returns
    /// false for an unknown or repeated name, so {"hudId":"a","hudId":"b",...} fails on the second
    /// hudId. Route may be empty and up to 512 characters. The others must be 1 to 128 characters,
    /// and none may hold control characters. The final count check rejects objects that lack any of
    /// the five names.
    /// </summary>
    private static bool ValidPreviewTarget(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var names = new[]
        {
            "instanceId",
            "workspaceId",
            "hudId",
            "version",
            "route"
        }.ToHashSet(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            if (!names.Remove(property.Name) ||
                property.Value.ValueKind != JsonValueKind.String)
                return false;
            var text = property.Value.GetString()!;
            if (text.Length > (property.Name == "route" ? 512 : 128) ||
                text.Any(char.IsControl) ||
                property.Name != "route" && text.Length == 0)
                return false;
        }
        return names.Count == 0;
    }
    /// <summary>
    /// Requires an object whose id is a parseable, non-empty GUID string and whose type, instanceId
    /// and workspaceId are strings of 1 to 128 characters. Extra properties are allowed, unlike in
    /// ValidPreviewTarget.
    /// </summary>
    private static bool ValidEnvelope(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Object &&
            value.TryGetProperty("id", out var id) &&
            id.ValueKind == JsonValueKind.String &&
            Guid.TryParse(id.GetString(), out var parsed) &&
            parsed != Guid.Empty &&
            value.TryGetProperty("type", out var type) &&
            type.ValueKind == JsonValueKind.String &&
            type.GetString() is
                { Length: > 0 and <= 128 } &&
            value.TryGetProperty("instanceId", out var identifier) &&
            identifier.ValueKind == JsonValueKind.String &&
            identifier.GetString() is
                { Length: > 0 and <= 128 } &&
            value.TryGetProperty("workspaceId", out var workspace) &&
            workspace.ValueKind == JsonValueKind.String &&
            workspace.GetString() is
                { Length: > 0 and <= 128 };
    }
    /// <summary>
    /// Writes {"ok":false,"message":...} with the given status. It does nothing once headers are
    /// sent, because the status can no longer change, or after client abort, because the write
    /// would only throw.
    /// </summary>
    private static async Task Fail(
        HttpContext context,
        int status,
        string message)
    {
        if (context.Response.HasStarted ||
            context.RequestAborted.IsCancellationRequested) return;
        context.Response.StatusCode = status;
        await context.Response.WriteAsJsonAsync(
            new { ok = false, message },
            context.RequestAborted);
    }
    /// <summary>
    /// Splits a relay path into kind, a 32-lowercase-hex session id, and an action: close,
    /// heartbeat, or content/ followed by any remainder, which Forward then checks separately. The
    /// kind group is not compared with the relay's prefix here; CanonicalPath checks the raw target
    /// against the prefix.
    /// </summary>
    [GeneratedRegex(
        @"\A/integrations/streamdeck/(?<kind>hud-web|observer-map)/(?<id>[0-9a-f]{32})/(?<action>close|heartbeat|content/.*)\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex WebPath();

    /// <summary>
    /// Marks an upstream reply that is over its limit. Because it derives from IOException, every
    /// catch for it must come before a general IOException catch.
    /// </summary>
    private sealed class UpstreamTooLargeException()
        : IOException();

    /// <summary>
    /// Relays one family of HUD web traffic, either hud-web or observer-map, to the local service.
    /// Each instance owns its own HTTP clients and slot semaphores, so the two relays never compete
    /// for capacity. Its linked tokens abort in-flight calls when access is revoked or the app
    /// stops.
    /// </summary>
    private sealed class HudWebRelay : IDisposable
    {
        private readonly BridgeSettings settings;
        private readonly CancellationToken revoked;
        private readonly CancellationToken stopping;
        private readonly bool observer;
        private readonly string prefix;
        /// <summary>
        /// Content and control traffic use separate connection pools, 12 and 3 connections, so
        /// heavy asset loads cannot starve open, heartbeat and close calls.
        /// </summary>
        private readonly HttpClient content = Client(12);
        private readonly HttpClient control = Client(3);
        /// <summary>
        /// Concurrent-request budgets by kind: 8 content, 2 control (open and heartbeat), 1 close
        /// and 4 WebSocket relays.
        /// </summary>
        private readonly SemaphoreSlim contentSlots = new(8, 8);
        private readonly SemaphoreSlim controlSlots = new(2, 2);
        private readonly SemaphoreSlim closeSlot = new(1, 1);
        private readonly SemaphoreSlim socketSlots = new(4, 4);
        public HudWebRelay(BridgeSettings settings,
            CancellationToken revoked,
            CancellationToken stopping,
            bool observer = false)
        {
            this.settings = settings;
            this.revoked = revoked;
            this.stopping = stopping;
            this.observer = observer;
            prefix = observer ? ObserverPrefix : WebPrefix;
        }
        /// <summary>
        /// Builds a pass-through client: no redirects, proxy, cookies or decompression. The
        /// infinite Timeout leaves deadlines to the callers' linked tokens; the 120-second content
        /// deadline would otherwise hit HttpClient's 100-second default.
        /// </summary>
        private static HttpClient Client(int connections)
        {
            return new HttpClient(new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                UseProxy = false,
                UseCookies = false,
                AutomaticDecompression =
                    DecompressionMethods.None,
                ConnectTimeout = TimeSpan.FromSeconds(3),
                MaxConnectionsPerServer = connections
            })
            { Timeout = Timeout.InfiniteTimeSpan };
        }
        /// <summary>
        /// Validates one relay request, takes a slot, then forwards it as a WebSocket relay or a
        /// single HTTP exchange. Checks run in order: path shape and allowlist (404), session
        /// header (400), method (405), Content-Encoding (415), forbidden query keys (404), then
        /// capacity (429).
        /// </summary>
        public async Task Forward(HttpContext context)
        {
            var path = context.Request.Path.Value ?? "";
            // RawTarget is the request target as the client sent it, before decoding. The checks
            // below compare it with the decoded path so that encoding tricks cannot change which
            // upstream path is reached.
            var raw = context.Features.Get<
                Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()
                ?.RawTarget ?? "";
            var query = context.Request.QueryString.Value ?? "";
            var pathOnly = raw.Split('?', 2)[0];
            var match = WebPath().Match(path);
            var open = path == prefix + "open";
            var action = match.Success ? match.Groups["action"].Value : "";
            var isContent = action.StartsWith("content/", StringComparison.Ordinal);
            // Strips the eight characters of "content/". For example, ".../content/api/teams"
            // gives "api/teams".
            var contentPath = isContent ? action[8..] : "";
            var socket = context.WebSockets.IsWebSocketRequest;
            // Accepts only the open endpoint or a WebPath match, with no PathBase and a raw target
            // equal to raw path plus query. The query must be at most 1536 characters of printable
            // non-space ASCII and may appear only on content requests. For clock files, and for
            // every observer content path, the raw path must equal the decoded path, which rules
            // out any percent-encoding. Content paths must also pass AllowedContent.
            if (!(open || match.Success) ||
                context.Request.PathBase.HasValue ||
                raw != pathOnly + query ||
                !CanonicalPath(path, pathOnly, prefix) ||
                query.Length > 1536 ||
                query.Any(c => c < '!' || c > '~') ||
                (!isContent && query.Length != 0) ||
                (isContent &&
                    ((ClockContent(contentPath) || observer) && pathOnly != path ||
                    !AllowedContent(
                        contentPath,
                        context.Request.Method,
                        socket,
                        query,
                        context.Request.Query))))
            {
                await WebFail(context, StatusCodes.Status404NotFound, "HUD web endpoint unavailable.");
                return;
            }
            // The session header is optional. When present, it must occur once and equal the id in
            // the path, so any such header on the open endpoint, which has no id, is rejected.
            if (context.Request.Headers.TryGetValue(
                "X-DORVIDEX-Hud-Session",
                out var session))
            {
                if (session.Count != 1 ||
                    !match.Success ||
                    session[0] != match.Groups["id"].Value)
                {
                    await WebFail(context,
                        StatusCodes.Status400BadRequest,
                        "HUD web session mismatch.");
                    return;
                }
            }
            // Open, close and heartbeat are all actions that must be POST. Content requests take
            // the methods AllowedContent allowed.
            if (!isContent && context.Request.Method != HttpMethods.Post)
            {
                await WebFail(context, StatusCodes.Status405MethodNotAllowed, "HUD web action requires POST.");
                return;
            }
            if (context.Request.Headers.ContainsKey(HeaderNames.ContentEncoding))
            {
                await WebFail(
                    context,
                    StatusCodes.Status415UnsupportedMediaType,
                    "Encoded request bodies are unavailable.");
                return;
            }
            // Keys are matched case-insensitively, so "URL" or "Access_Token" are refused too,
            // even where AllowedContent would accept the path.
            if (context.Request.Query.Keys.Any(key =>
                key.Equals("access_token", StringComparison.OrdinalIgnoreCase) ||
                key.Equals("url", StringComparison.OrdinalIgnoreCase)))
            {
                await WebFail(context, StatusCodes.Status404NotFound,
                    "HUD web query unavailable.");
                return;
            }
            // Example: a WebSocket upgrade for content/hud-live/v2 takes a socketSlots slot, a
            // close takes the single closeSlot, and open or heartbeat take controlSlots.
            var slots = socket
                ? socketSlots
                : isContent
                    ? contentSlots
                    : action == "close"
                        ? closeSlot
                        : controlSlots;
            if (!await slots.WaitAsync(0, context.RequestAborted))
            {
                await WebFail(context, StatusCodes.Status429TooManyRequests, "HUD web connection is busy.");
                return;
            }
            // Cancels on client abort, access revocation or app shutdown. HTTP calls also get a
            // deadline of 120 seconds for content and 15 for control actions. WebSocket relays
            // have no deadline and run until one of the three fires or a side closes.
            using var timeout = CancellationTokenSource
                .CreateLinkedTokenSource(
                    context.RequestAborted,
                    revoked,
                    stopping);
            if (!socket)
                timeout.CancelAfter(TimeSpan.FromSeconds(isContent ? 120 : 15));
            try
            {
                var status = 0;
                try
                {
                    var connection = await LocalConnection.ReadAsync(
                        settings.ConnectionPath, timeout.Token);
                    // The raw target keeps the exact validated path and query. As an absolute
                    // path, it replaces the base URL's path.
                    var target = new Uri(connection.BaseUrl, raw);
                    // ForwardSocket cancels this shared source once either direction ends.
                    // Returning here also skips the status switch, so upstream connect failures
                    // are caught below as WebSocketException before the downstream upgrade.
                    if (socket)
                    {
                        await ForwardSocket(
                            context,
                            target,
                            connection.Token,
                            match.Groups["id"].Value,
                            timeout);
                        return;
                    }
                    byte[]? requestBody = null;
                    if (context.Request.Method == HttpMethods.Post)
                    {
                        // Open bodies may be up to 16 KiB and content POSTs up to 64 KiB. For
                        // close and heartbeat the cap is zero, so any declared length fails at
                        // once with 413.
                        var maximum = open
                            ? BridgeServer.MaximumPreviewOpenBytes
                            : isContent
                                ? MaximumWebRequestBytes
                                : 0;
                        if (context.Request.ContentLength > maximum)
                            throw new PayloadTooLargeException();
                        requestBody = await BoundedBytes.ReadAsync(
                            context.Request.Body,
                            maximum,
                            timeout.Token);
                        // For open, the JSON media type is checked after the body has been read.
                        // The observer relay needs only instanceId and workspaceId; the HUD relay
                        // needs the full five-field preview target.
                        if (open)
                        {
                            if (!System.Net.Http.Headers.MediaTypeHeaderValue
                                    .TryParse(
                                        context.Request.ContentType,
                                        out var requestType) ||
                                requestType.MediaType != "application/json")
                            {
                                await WebFail(
                                    context,
                                    StatusCodes.Status415UnsupportedMediaType,
                                    "A JSON HUD target is required.");
                                return;
                            }
                            using var json = System.Text.Json.JsonDocument.Parse(
                                requestBody);
                            if (observer
                                ? !ValidObserverTarget(json.RootElement)
                                : !ValidPreviewTarget(json.RootElement))
                            {
                                await WebFail(context,
                                    StatusCodes.Status400BadRequest,
                                    "A current view target is required.");
                                return;
                            }
                        }
                    }
                    else if (context.Request.ContentLength > 0 ||
                        await context.Request.Body.ReadAsync(
                            new byte[1],
                            timeout.Token) != 0)
                    {
                        await WebFail(context,
                            StatusCodes.Status400BadRequest,
                            "HUD web reads require an empty body.");
                        return;
                    }
                    using var request = new HttpRequestMessage(
                        new HttpMethod(context.Request.Method), target);
                    request.Headers.Authorization =
                        new System.Net.Http.Headers
                            .AuthenticationHeaderValue(
                                "Bearer", connection.Token);
                    // Content requests carry the session id to the local service. Actions do not,
                    // because their id is already in the path.
                    if (isContent)
                        request.Headers.Add(
                            "X-DORVIDEX-Hud-Session",
                            match.Groups["id"].Value);
                    if (requestBody is not null)
                    {
                        request.Content = new ByteArrayContent(requestBody);
                        // Open always sends application/json. Other bodies keep the client's
                        // content type when it parses and are sent without one otherwise.
                        if (open)
                        {
                            request.Content.Headers.ContentType =
                                new System.Net.Http.Headers
                                    .MediaTypeHeaderValue(
                                        "application/json");
                        }
                        else if (System.Net.Http.Headers.MediaTypeHeaderValue
                                .TryParse(
                                    context.Request.ContentType,
                                    out var requestType))
                        {
                            request.Content.Headers.ContentType = requestType;
                        }
                    }
                    using var response = await (isContent ? content : control)
                        .SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            timeout.Token);
                    status = (int)response.StatusCode;
                    // Redirects are not followed, so a 3xx from upstream is replaced with 502.
                    if (status is >= 300 and < 400)
                    {
                        await WebFail(context,
                            StatusCodes.Status502BadGateway,
                            "HUD web redirect unavailable.");
                        return;
                    }
                    // Only successful content replies may reach 128 MiB. Error bodies and every
                    // control reply are capped at 16 KiB.
                    var maximumReply = isContent && response.IsSuccessStatusCode
                        ? MaximumWebResponseBytes
                        : BridgeServer.MaximumPreviewOpenBytes;
                    if (response.Content.Headers.ContentLength >
                        maximumReply)
                        throw new UpstreamTooLargeException();
                    // Control actions must answer JSON or 204. Content replies may have any type,
                    // so HUD pages, scripts and media pass through.
                    if (!isContent && response.StatusCode !=
                            HttpStatusCode.NoContent &&
                        response.Content.Headers.ContentType?.MediaType !=
                            "application/json")
                    {
                        await WebFail(context,
                            StatusCodes.Status502BadGateway,
                            "HUD web response unavailable.");
                        return;
                    }
                    context.Response.StatusCode =
                        (int)response.StatusCode;
                    context.Response.ContentType =
                        response.Content.Headers.ContentType?.ToString();
                    context.Response.ContentLength =
                        response.Content.Headers.ContentLength;
                    // Only these three response headers are copied. All other upstream headers,
                    // such as cookies, are dropped.
                    foreach (var header in new[]
                    {
                        "Content-Security-Policy",
                        "X-Frame-Options",
                        "Referrer-Policy"
                    })
                    {
                        if (response.Headers.TryGetValues(header, out var values))
                        {
                            context.Response.Headers[header] =
                                string.Join(", ", values);
                        }
                    }
                    // Decompression is off, so encoded bytes are passed through unchanged, and the
                    // Content-Encoding header must go with them for the caller to decode them.
                    if (response.Content.Headers.ContentEncoding.Count > 0)
                    {
                        context.Response.Headers.ContentEncoding =
                            string.Join(", ",
                                response.Content.Headers.ContentEncoding);
                    }
                    using var stream = await response.Content
                        .ReadAsStreamAsync(timeout.Token);
                    // The status and headers are committed on the first write. An overflow or
                    // failure after that point can only abort the connection, which the switch
                    // below handles through HasStarted.
                    await CopyBounded(
                        stream,
                        context.Response.Body,
                        maximumReply,
                        timeout.Token);
                }
                catch (JsonException)
                    { status = 1; } catch (PayloadTooLargeException)
                    { status = 2; } catch (BadHttpRequestException)
                    { status = 3; } catch (UpstreamTooLargeException)
                    { status = 4; }
                catch (OperationCanceledException) when
                    (revoked.IsCancellationRequested ||
                        stopping.IsCancellationRequested)
                {
                    context.Abort();
                    return;
                }
                catch (OperationCanceledException) when
                    (!context.RequestAborted.IsCancellationRequested)
                    { status = 5; } catch (OperationCanceledException)
                    { return; }
                catch (Exception exception) when (exception is
                    IOException or HttpRequestException
                        or UnauthorizedAccessException
                        or InvalidOperationException
                        or WebSocketException)
                    { status = 6; }
                switch (status)
                {
                    case 1:
                        await WebFail(context, StatusCodes.Status400BadRequest,
                            "Invalid HUD web target."); break;
                    case 2:
                        await WebFail(context,
                            StatusCodes.Status413PayloadTooLarge,
                            "HUD web request exceeds the limit."); break;
                    case 3:
                        await WebFail(context,
                            StatusCodes.Status413PayloadTooLarge,
                            "HUD web request exceeds the limit."); break;
                    case 4:
                        // Headers, and possibly part of the body, are already sent, so no error
                        // status can be set. Aborting resets the connection, and the client does
                        // not get a truncated reply that looks complete.
                        if (context.Response.HasStarted)
                        {
                            context.Abort();
                            break;
                        }
                        await WebFail(context,
                            StatusCodes.Status502BadGateway,
                            "HUD web response exceeds the limit.");
                        break;
                    case 5:
                        if (context.Response.HasStarted)
                        {
                            context.Abort();
                            break;
                        }
                        await WebFail(context,
                            StatusCodes.Status504GatewayTimeout,
                            "HUD web request timed out.");
                        break;
                    case 6:
                        if (context.Response.HasStarted)
                        {
                            context.Abort();
                            break;
                        }
                        await WebFail(context,
                            StatusCodes.Status502BadGateway,
                            "HUD web connection unavailable.");
                        break;
                }
            }
            finally
            {
                // Like ForwardPreview, the slot is released only on paths that acquired it; the
                // early returns before acquisition sit outside this try.
                slots.Release();
            }
        }
        /// <summary>
        /// Connects to the local service first and accepts the client's upgrade only after that
        /// succeeds. An upstream failure therefore still leaves room for an HTTP error reply. Then
        /// two pumps copy frames in each direction until either one ends.
        /// </summary>
        private async Task ForwardSocket(
            HttpContext context,
            Uri target,
            string token,
            string id,
            CancellationTokenSource cancel)
        {
            using var upstream = new ClientWebSocket();
            // The upstream handshake carries the local bearer token and the session id, matching
            // the headers used for content HTTP calls.
            upstream.Options.Proxy = null;
            upstream.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            upstream.Options.SetRequestHeader(
                "Authorization",
                "Bearer " + token);
            upstream.Options.SetRequestHeader(
                "X-DORVIDEX-Hud-Session",
                id);
            using (var connect = CancellationTokenSource
                       .CreateLinkedTokenSource(cancel.Token))
            {
                // The 10-second connect limit is linked to the relay token, so revocation or
                // shutdown also stop a pending connect.
                connect.CancelAfter(TimeSpan.FromSeconds(10));
                // The scheme is switched to ws with host, port, path and query kept, so the
                // handshake is plain WebSocket over the local connection.
                await upstream.ConnectAsync(
                    new UriBuilder(target) { Scheme = "ws" }.Uri,
                    connect.Token);
            }
            using var downstream = await context.WebSockets
                .AcceptWebSocketAsync();
            // Messages from the client are capped at 64 KiB. Messages from the desktop may reach
            // 96 MiB.
            var toDesktop = CopySocket(
                downstream,
                upstream,
                MaximumWebRequestBytes,
                cancel.Token);
            var toMobile = CopySocket(
                upstream,
                downstream,
                MaximumWebSocketReplyBytes,
                cancel.Token);
            // The first pump to finish, by close, error or cancellation, ends the relay.
            // Cancelling and aborting both sockets unblocks the other pump's pending receive.
            await Task.WhenAny(toDesktop, toMobile);
            cancel.Cancel();
            upstream.Abort();
            downstream.Abort();
            // Awaits both pumps so that neither runs on after the sockets are disposed. The
            // exceptions that cancellation and abort normally cause are swallowed.
            try { await Task.WhenAll(toDesktop, toMobile); }
            catch (Exception exception) when (exception is
                OperationCanceledException or WebSocketException
                    or IOException)
            { }
        }
        /// <summary>
        /// Forwards frames one receive at a time through a 16 KiB buffer, keeping message type and
        /// EndOfMessage, so large messages stream as fragments instead of being buffered whole. A
        /// Close from the source ends the pump without sending a close frame on; the caller then
        /// aborts both sockets.
        /// </summary>
        private static async Task CopySocket(
            WebSocket source,
            WebSocket destination,
            int maximum,
            CancellationToken token)
        {
            var buffer = new byte[BridgeServer.MaximumPreviewOpenBytes];
            long size = 0;
            while (!token.IsCancellationRequested)
            {
                var result = await source.ReceiveAsync(
                    buffer.AsMemory(),
                    token);
                if (result.MessageType == WebSocketMessageType.Close) return;
                // The size counts all fragments of the current message and resets after the final
                // one. With a 64 KiB cap and 16 KiB receives, four full fragments reach exactly
                // 65536 and pass, and the fifth makes 81920 and throws. By then the first four
                // have already been sent.
                size += result.Count;
                if (size > maximum)
                    throw new IOException("HUD web message exceeds the limit.");
                await destination.SendAsync(
                    buffer.AsMemory(0, result.Count),
                    result.MessageType,
                    result.EndOfMessage,
                    token);
                if (result.EndOfMessage) size = 0;
            }
        }
        /// <summary>
        /// Streams the upstream body through a 64 KiB buffer. It throws UpstreamTooLargeException
        /// once the running total exceeds the cap, after the earlier chunks have been written, so
        /// the caller must abort rather than report an error status.
        /// </summary>
        private static async Task CopyBounded(
            Stream source,
            Stream destination,
            int maximum,
            CancellationToken token)
        {
            var buffer = new byte[MaximumWebRequestBytes];
            long read = 0;
            while (true)
            {
                var count = await source.ReadAsync(buffer, token);
                if (count == 0) return;
                read += count;
                if (read > maximum) throw new UpstreamTooLargeException();
                await destination.WriteAsync(
                    buffer.AsMemory(0, count), token);
            }
        }
        private static Task WebFail(
            HttpContext context,
            int status,
            string message)
        {
            // Clears the content headers that Forward copied from upstream, so the JSON error is
            // not sent with the upstream length, type or encoding. After headers are sent, nothing
            // can be changed and Fail writes nothing.
            if (!context.Response.HasStarted)
            {
                context.Response.ContentLength = null;
                context.Response.ContentType = null;
                context.Response.Headers.Remove("Content-Encoding");
            }
            return Fail(context, status, message);
        }
        private static bool CanonicalPath(
            string path,
            string raw,
            string prefix)
        {
            // The raw path must start with this relay's prefix, and encoded slash (%2f), backslash
            // (%5c) or percent (%25) are refused in any case. Those encodings could decode into
            // separators or a second round of encoding.
            if (!raw.StartsWith(prefix, StringComparison.Ordinal) ||
                raw.Contains('%') && (
                    raw.Contains("%2f", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("%5c", StringComparison.OrdinalIgnoreCase) ||
                    raw.Contains("%25", StringComparison.OrdinalIgnoreCase)))
                return false;
            // The decoded path must not contain control characters, a literal percent sign, a
            // backslash or an empty segment from "//".
            if (path.Any(c => char.IsControl(c) ||
                    c == '%' ||
                    c == '\\') ||
                path.Contains("//", StringComparison.Ordinal))
                return false;
            // Rejects any "." or ".." segment. For example, ".../content/hud-packages/../api"
            // fails even though its raw form was accepted.
            return path.Split('/').All(p => p is not ("." or ".."));
        }

        /// <summary>
        /// Allowlist of content paths, with the methods and query keys each accepts. The observer
        /// relay allows only the clock page and bootstrap script, observer-map assets, and the
        /// hud-live/v2 hub with its negotiate step. The HUD relay allows the clock and bridge
        /// scripts, three live hubs, a session endpoint, static assets, single-segment cast media
        /// and a fixed set of api routes.
        /// </summary>
        private bool AllowedContent(
            string path,
            string method,
            bool socket,
            string query,
            IQueryCollection parameters)
        {
            if (observer)
            {
                if (path == "hud-browser/clock" ||
                    path == "hud-browser/clock-bootstrap.js")
                    return method == HttpMethods.Get &&
                        !socket &&
                        query.Length == 0;
                if (path.StartsWith(
                    "observer-map/",
                    StringComparison.Ordinal))
                    return method == HttpMethods.Get &&
                        !socket &&
                        query.Length == 0;
                // The hub accepts GET, POST and DELETE, and any socket upgrade on it must be GET.
                // Only the query keys id and _ are allowed, with any values.
                if (path == "hud-live/v2")
                    return (!socket ||
                            method == HttpMethods.Get) &&
                        (method == HttpMethods.Get ||
                            method == HttpMethods.Post ||
                            method == HttpMethods.Delete) &&
                        parameters.Keys.All(key =>
                            key == "id" ||
                            key == "_");
                if (path == "hud-live/v2/negotiate")
                    return method == HttpMethods.Post &&
                        !socket &&
                        parameters.Keys.All(key =>
                            key == "negotiateVersion");
                return false;
            }
            if (ClockContent(path))
                return method == HttpMethods.Get &&
                    !socket && query.Length == 0;
            if (path == "hud-browser/manager-bridge.js")
                return method == HttpMethods.Get && !socket && query.Length == 0;
            // A WebSocket upgrade may reach only the three live hubs, and only as GET.
            if (socket)
                return method == HttpMethods.Get &&
                    path is "hud-live/v2" or "hud-live/v3" or "hud-live/panels";
            if (method == HttpMethods.Delete)
                return path is "hud-live/v2" or "hud-live/v3" or "hud-live/panels";
            if (method == HttpMethods.Post)
                return path is "hud-browser/session" or "socket.io/" or
                    "hud-live/v2" or "hud-live/v3" or
                    "hud-live/v2/negotiate" or "hud-live/v3/negotiate" or
                    "hud-live/panels" or "hud-live/panels/negotiate";
            if (method != HttpMethods.Get) return false;
            if (path is "hud-browser/options" or "interface-language.js" or
                "local.css" or "socket.io/" or "hud-live/v2" or
                "hud-live/v3" or "hud-live/panels")
                return true;
            if (path.StartsWith("hud-packages/", StringComparison.Ordinal) ||
                path.StartsWith("compat/huds/", StringComparison.Ordinal))
                return true;
            // Allows exactly one non-empty segment after "cast-media/". For example,
            // "cast-media/a.png" passes and "cast-media/x/a.png" fails.
            if (path.StartsWith("cast-media/", StringComparison.Ordinal))
            {
                var asset = path[11..];
                return asset is { Length: > 0 } && !asset.Contains('/');
            }
            // Strips "api/" and matches the rest exactly or by prefix. For example,
            // "api/players/avatar/steamid/123" passes, while "api/players/stats" does not.
            if (!path.StartsWith("api/", StringComparison.Ordinal)) return false;
            var upstream = path[4..];
            return upstream is "match/current" or "game-maps/cs2" or
                    "match" or "teams" or "camera" or "tournament" or
                    "radar/maps" or "players" ||
                upstream.StartsWith("teams/", StringComparison.Ordinal) ||
                upstream.StartsWith(
                    "players/avatar/steamid/",
                    StringComparison.Ordinal) ||
                upstream.StartsWith("huds/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Clock pages and scripts get the stricter treatment in Forward: no percent-encoding in
        /// the raw path and no query.
        /// </summary>
        private static bool ClockContent(string path)
        {
            return path is
                "hud-browser/clock" or
                "hud-browser/clock-lifecycle.js" or
                "hud-browser/lhm-clock.js" or
                "hud-browser/clock-bootstrap.js";
        }
        /// <summary>
        /// Requires exactly two properties, instanceId and workspaceId, both strings of 1 to 128
        /// characters. Any extra property makes the count differ from 2.
        /// </summary>
        private static bool ValidObserverTarget(System.Text.Json.JsonElement value)
        {
            return value.ValueKind == System.Text.Json.JsonValueKind.Object &&
                value.EnumerateObject().Count() == 2 &&
                value.TryGetProperty("instanceId", out var id) &&
                id.ValueKind == System.Text.Json.JsonValueKind.String &&
                id.GetString() is { Length: > 0 and <= 128 } &&
                value.TryGetProperty("workspaceId", out var workspace) &&
                workspace.ValueKind == System.Text.Json.JsonValueKind.String &&
                workspace.GetString() is { Length: > 0 and <= 128 };
        }
        /// <summary>
        /// Registered on ApplicationStopped in Create, so it runs after the server stops taking
        /// requests. It releases both clients and all four semaphores.
        /// </summary>
        public void Dispose()
        {
            content.Dispose();
            control.Dispose();
            contentSlots.Dispose();
            controlSlots.Dispose();
            closeSlot.Dispose();
            socketSlots.Dispose();
        }
    }
}
