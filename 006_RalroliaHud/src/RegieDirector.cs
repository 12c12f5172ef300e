/*
 * Streams fresh game-state snapshots to a remote focus service over a WebSocket and turns its
 * replies into camera actions. A source reader keeps only the latest snapshot, a 250 ms state loop
 * sends it under an increasing seq, and a receive loop matches each decision to its pending
 * request before it cuts to a player or starts a cinematic; a 50 ms phase loop drives client
 * cinematics. These loops share latest, pending, epoch, paused and resume under the one-slot gate.
 * Any change that makes in-flight requests invalid clears pending and bumps epoch, so late replies
 * are dropped. Reconnects are asked for through a one-slot channel, and status changes go out
 * through Updated.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;

namespace Ralrolia.Hud;

/// <summary>Thin WebSocket client for the cloud focus director.</summary>
public sealed partial class RegieDirector : IAsyncDisposable
{
    /// <summary>
    /// Offered as the WebSocket subprotocol; ConnectAsync rejects a server that does not select
    /// exactly this value.
    /// </summary>
    public const string Protocol = "ralrolia-regie-v1";
    /// <summary>
    /// 1 MiB (1,048,576 bytes), applied both to serialized outbound messages and to reassembled
    /// inbound messages.
    /// </summary>
    public const int MaximumMessageBytes = 1024 * 1024;
    private readonly Func<bool, CancellationToken, Task<string>> accessToken;
    /// <summary>
    /// Camera cut used when no client cinematic is active; a true result means the cut was applied,
    /// and only then is a running status set.
    /// </summary>
    private readonly Func<GameSnapshot, string, CancellationToken, ValueTask<bool>> observe;
    private readonly Func<string, CancellationToken, Task<WebSocket>> connect;
    /// <summary>
    /// Defaults are 2 seconds for snapshot freshness and 1 minute between auth refreshes; a zero or
    /// negative maximumAge is rejected by the constructor.
    /// </summary>
    private readonly TimeSpan maximumAge, authInterval;
    private readonly RalroliaResponseTrace? responseTrace;
    private readonly CloudPhaseCinematics? clientCinematics;
    /// <summary>
    /// Not readonly because RefreshCameraAssetsAsync swaps in a new instance with Volatile.Write
    /// while the gate is held.
    /// </summary>
    private CloudCameraAssets? cameraAssets;
    private readonly Func<CancellationToken, Task<CloudCameraAssets>>? refreshCameraAssets;
    /// <summary>
    /// The refresh task started by RequestCameraRefresh; RunCoreAsync awaits it during shutdown and
    /// ignores its failure.
    /// </summary>
    private Task? assetRefresh;
    /// <summary>
    /// Set by RunCoreAsync so that a refresh started from the receive loop is cancelled together
    /// with the run.
    /// </summary>
    private CancellationToken runCancellation = CancellationToken.None;
    /// <summary>
    /// While assetRefreshRequested is true, RequestCameraRefresh starts no further refresh.
    /// PhaseLoopAsync does nothing until connectedOnce is true.
    /// </summary>
    private bool assetRefreshRequested, connectedOnce, liveCinematics;
    private int traceConnection;
    /// <summary>
    /// Capacity one with DropOldest, so TryWrite always succeeds and only the newest reconnect
    /// reason waits for ReconnectAsync.
    /// </summary>
    private readonly Channel<string> reconnectRequests = Channel.CreateBounded<string>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest }
    );
    /// <summary>
    /// Guards the two trace tokens so that a reader always sees a matching current and previous
    /// pair.
    /// </summary>
    private readonly object traceTokenGate = new();
    private string currentTraceToken = "", previousTraceToken = "";
    /// <summary>
    /// gate serializes every read and write of the shared director state. sendGate is separate so
    /// that the auth and state loops can both send without interleaving frames on one socket.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1), sendGate = new(1, 1);
    /// <summary>
    /// Also used as the lock object that protects running and disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Requests sent and not yet answered, keyed by their per-connection seq.
    /// </summary>
    private readonly Dictionary<long, Pending> pending = [];
    private GameSnapshot? latest;
    private Task? running;
    private bool paused, disposed, resume;
    /// <summary>
    /// epoch increases on every invalidation and is recorded with each request, so a reply carrying
    /// an older epoch is ignored. transmittedSequence starts at -1 so that it cannot match a
    /// snapshot Sequence of 0 or more.
    /// </summary>
    private long epoch, transmittedSequence = -1;
    public DirectorUpdate Status { get; private set; } =
        new("stopped", null, "not_started", null);
    /// <summary>
    /// Raised synchronously from SetStatus, often while the gate is held; any exception a handler
    /// throws is swallowed.
    /// </summary>
    public event Action<DirectorUpdate>? Updated;
    internal RegieDirector(
        Func<bool, CancellationToken, Task<string>> accessToken,
        Func<GameSnapshot, string, CancellationToken, ValueTask<bool>> observe,
        Func<string, CancellationToken, Task<WebSocket>> connect,
        TimeSpan? maximumAge = null,
        TimeSpan? authInterval = null,
        RalroliaResponseTrace? responseTrace = null,
        IHudCameraControl? camera = null,
        Func<GameSnapshot, bool>? cameraScope = null,
        CinematicOptions? phaseOptions = null,
        CloudCameraAssets? cameraAssets = null,
        Func<CancellationToken, Task<CloudCameraAssets>>? refreshCameraAssets = null,
        bool liveCinematics = true
    )
    {
        this.accessToken = accessToken;
        this.observe = observe;
        this.connect = connect;
        this.maximumAge = maximumAge ?? TimeSpan.FromSeconds(2);
        this.authInterval = authInterval ?? TimeSpan.FromMinutes(1);
        this.responseTrace = responseTrace;
        this.liveCinematics = liveCinematics;
        this.cameraAssets = cameraAssets;
        this.refreshCameraAssets = refreshCameraAssets;
        // Client cinematics exist only when a camera is supplied, and in that case cameraScope is
        // required; missing phase options default to all four flags false.
        if (camera != null)
            clientCinematics = new(
                camera,
                cameraAssets,
                phaseOptions ?? new(false, false, false, false),
                observe,
                cameraScope ?? throw new ArgumentNullException(nameof(cameraScope))
            );
        // Checked after the default is applied, because Fresh could never accept a snapshot when
        // the allowed age is zero or less.
        if (this.maximumAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maximumAge));
    }

    /// <summary>
    /// One shared handshake invoker with redirects and cookies turned off, so the upgrade request
    /// is neither redirected nor given stored cookies.
    /// </summary>
    private static readonly HttpMessageInvoker HandshakeHttp =
        new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });

    /// <summary>
    /// Opens an authenticated socket, sending the token as a Bearer header, and turns handshake
    /// failures into RegieException reasons. On any failure the socket is disposed before the
    /// exception leaves this method.
    /// </summary>
    private static async Task<WebSocket> ConnectAsync(string token, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(Protocol);
        socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
        socket.Options.SetRequestHeader("X-Ralrolia-Client", "dorvidex/1");
        // Needed so that HttpStatusCode can be read in the WebSocketException handler below.
        socket.Options.CollectHttpResponseDetails = true;
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
        try
        {
            // Caps the handshake at 15 seconds while still honouring the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // The environment variable, when it is set, overrides the built-in endpoint.
            await socket.ConnectAsync(
                new Uri(Environment.GetEnvironmentVariable("RALROLIA_REGIE_URL") ?? "wss://cloud.example/v1/regie"),
                HandshakeHttp,
                timeout.Token
            );
            if (socket.SubProtocol != Protocol)
                throw new RegieException("protocol");
            return socket;
        }
        catch (WebSocketException)
        {
            // A status of 0 means no HTTP response arrived and maps to "unavailable". For example,
            // a 426 maps to "protocol" and a 500 to "handshake_failed".
            var status = (int)socket.HttpStatusCode;
            socket.Dispose();
            throw new RegieException(
                status switch
                {
                    401 => "unauthorized",
                    403 => "forbidden",
                    409 => "already_connected",
                    404 or 426 => "protocol",
                    0 or 502 or 503 or 504 => "unavailable",
                    _ => "handshake_failed",
                }
            );
        }
        catch
        {
            // Timeouts, cancellations and the protocol mismatch above are rethrown unchanged after
            // the socket is released.
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The lock makes starting and disposing mutually exclusive and allows exactly one run per
    /// instance.
    /// </summary>
    public Task RunAsync(IHudGameStateSource source, CancellationToken ct = default)
    {
        lock (lifetime)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (running != null)
                throw new InvalidOperationException("Director already started.");
            return running = RunCoreAsync(source, ct);
        }
    }

    private async Task RunCoreAsync(IHudGameStateSource source, CancellationToken ct)
    {
        // Cancelled by either the caller or DisposeAsync; its token also drives asset refreshes.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        runCancellation = stop.Token;
        var input = ReadSourceAsync(source, stop.Token);
        var sessions = SessionsAsync(stop.Token);
        var phases = PhaseLoopAsync(stop.Token);
        try
        {
            // WhenAny returns the first loop that finishes, and the second await rethrows that
            // loop's exception. A RegieException therefore propagates to the caller, while a
            // cancellation caused by stopping does not.
            await await Task.WhenAny(input, sessions, phases);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Intentional shutdown.
        }
        catch (IOException)
        {
            // Client camera control is no longer trustworthy after an acknowledgement timeout.
            SetStatus("stopped", "camera_failed");
        }
        finally
        {
            // Stops the loops that are still running, then waits for them, ignoring their errors
            // so that cleanup below always runs.
            await stop.CancelAsync();
            try
            {
                await Task.WhenAll(input, sessions, phases);
            }
            catch { }

            if (assetRefresh != null)
            {
                try
                {
                    await assetRefresh;
                }
                catch { }
            }

            // Client camera control is released last, after no loop can issue further camera
            // commands.
            await ReleaseClientCinematicsAsync();
        }
    }

    /// <summary>
    /// Stores each incoming snapshot as latest; sending is left to the state loop.
    /// </summary>
    private async Task ReadSourceAsync(IHudGameStateSource source, CancellationToken ct)
    {
        await foreach (var snapshot in source.ReadAllAsync(ct))
        {
            await gate.WaitAsync(ct);
            try
            {
                // Any change of session, context, map name or round makes the outstanding requests
                // invalid. Only a ContextId change also asks for a new connection.
                if (latest != null && !SameContext(latest, snapshot))
                {
                    pending.Clear();
                    epoch++;
                    if (latest.ContextId != snapshot.ContextId)
                    {
                        // The cloud snapshot is useful across a connection, but a new match or
                        // round has fresh roster identities and must not inherit the old commit.
                        reconnectRequests.Writer.TryWrite("match_changed");
                    }
                }

                latest = snapshot;
                // A stale snapshot is still stored, so the state loop sees it as stale and holds
                // back until fresh data arrives.
                if (!Fresh(snapshot))
                {
                    pending.Clear();
                    SetStatus("waiting", "stale_data");
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// seq is local, so each connection numbers its requests from 1; match pins the connection to
    /// the first context it sent.
    /// </summary>
    private async Task StateLoopAsync(WebSocket socket, CancellationToken ct)
    {
        long seq = 0;
        double timestamp = double.NegativeInfinity;
        string? match = null;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(ct))
        {
            await gate.WaitAsync(ct);
            try
            {
                // A request still unanswered 5 seconds after its snapshot was captured ends the
                // connection with response_timeout.
                if (pending.Values.Any(p => DateTimeOffset.UtcNow - p.Snapshot.CapturedAt > TimeSpan.FromSeconds(5)))
                    throw new RegieException("response_timeout");
                var current = latest;
                if (current == null || !Fresh(current))
                {
                    pending.Clear();
                    SetStatus("waiting", "stale_data");
                    continue;
                }

                match ??= current.ContextId;
                // A snapshot from a different context is never sent on this connection, and at
                // most two requests are in flight at once.
                if (match != current.ContextId || pending.Count >= 2)
                    continue;
                // The same source snapshot is sent only once, even across ticks.
                if (transmittedSequence == current.Sequence)
                    continue;
                // Seconds since the Unix epoch as a double; a capture 15,000,000 ticks after the
                // epoch gives 1.5.
                var captured = (current.CapturedAt.UtcTicks - DateTimeOffset.UnixEpoch.UtcTicks)
                    / (double)TimeSpan.TicksPerSecond;
                // Capture times sent on one connection strictly increase, so replies can be
                // matched by an exact captured_at value.
                if (captured <= timestamp)
                    continue;
                var outbound = new
                {
                    type = "state",
                    seq = ++seq,
                    captured_at = captured,
                    state = Sanitize(current.State),
                };
                // Recorded with the current epoch before sending, so a reply can be checked
                // against later invalidations.
                pending.Add(seq, new(current, captured, epoch));
                transmittedSequence = current.Sequence;
                await SendAsync(socket, outbound, ct);
                timestamp = captured;
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Handles replies: bye ends the session, error and decision messages are matched to pending
    /// requests, and all other types are skipped.
    /// </summary>
    private async Task ReceiveLoopAsync(
        WebSocket socket,
        IReadOnlySet<string> cinematicMaps,
        CancellationToken ct
    )
    {
        // Highest seq accepted so far; an older decision that arrives after a newer one is
        // ignored.
        long last = 0;
        while (true)
        {
            var message = await ReceiveResponseAsync(socket, ct);
            var type = GameJson.S(GameJson.P(message, "type"));
            // A bye carries the server's close code, which is mapped in the same way as a close
            // frame.
            if (type == "bye")
                throw Closed((int)GameJson.N(GameJson.P(message, "code")));
            if (type != "decision" && type != "error")
                continue;
            await gate.WaitAsync(ct);
            try
            {
                // Replies without an integer seq, or with one no longer pending, are dropped. A
                // match is removed even when the reply is an error.
                if (
                    GameJson.P(message, "seq") is not { ValueKind: JsonValueKind.Number } seqElement
                    || !seqElement.TryGetInt64(out var seq)
                    || !pending.Remove(seq, out var request)
                )
                    continue;
                if (type == "error")
                {
                    SetStatus("waiting", "cloud_state_rejected");
                    continue;
                }

                if (seq <= last)
                    continue;
                last = seq;
                // The echoed captured_at must equal the sent value exactly; a missing one falls
                // back to NaN, which never compares equal. The request must also belong to the
                // current epoch and context, and both snapshots must still be fresh.
                if (
                    GameJson.N(GameJson.P(message, "captured_at"), double.NaN) != request.Timestamp
                    || request.Epoch != epoch
                    || latest == null
                    || !SameContext(request.Snapshot, latest)
                    || !Fresh(request.Snapshot)
                    || !Fresh(latest)
                )
                    continue;
                // Matched decisions are consumed but not applied while the operator has paused.
                if (paused)
                {
                    SetStatus("manual", "operator_pause");
                    continue;
                }

                var focus = GameJson.P(message, "focus");
                var kind = GameJson.S(GameJson.P(focus, "kind"));
                if (kind == "none")
                {
                    // Never retract a cinematic that was already accepted just before the
                    // cloud's empty decision arrived. Normal gameplay completes naturally.
                    if (clientCinematics?.Active != true)
                        SetStatus("waiting", "cloud_no_focus");
                    continue;
                }
                if (kind == "cinematic")
                {
                    var mapName = GameJson.S(GameJson.P(GameJson.P(latest.State, "map"), "name"));
                    var pathId = GameJson.S(GameJson.P(focus, "path_id"));
                    // A usable path id is 1 to 128 ASCII letters, digits or underscores.
                    var validPath = pathId.Length is > 0 and <= 128
                        && pathId.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
                    // A refresh is requested even when the decision is unchanged, so the asset set
                    // can catch up before the path is needed.
                    if (validPath && cameraAssets?.Contains(mapName, pathId) != true)
                        RequestCameraRefresh();
                    // A cinematic is started only on a decision flagged as changed and only in a
                    // live phase.
                    if (GameJson.P(message, "changed") is not { ValueKind: JsonValueKind.True })
                        continue;
                    if (!LivePhase(latest.State) || !LivePhase(request.Snapshot.State))
                        continue;
                    var returnTo = GameJson.P(focus, "return_to");
                    var returnPlayer = GameJson.S(GameJson.P(returnTo, "steamid"));
                    if (
                        GameJson.S(GameJson.P(returnTo, "kind")) != "player"
                        || GameJson.P(returnTo, "steamid")
                            is not { ValueKind: JsonValueKind.String }
                        || !ValidPlayer(returnPlayer, latest.State)
                        || !ValidPlayer(returnPlayer, request.Snapshot.State)
                    )
                    {
                        SetStatus("waiting", "cloud_unsupported_focus");
                        continue;
                    }

                    // When the path is not known locally, the camera cuts to the return player
                    // instead of starting the cinematic.
                    if (cameraAssets?.Contains(mapName, pathId) != true)
                    {
                        try
                        {
                            if (await (clientCinematics?.Active == true
                                ? clientCinematics.CutToAsync(latest, returnPlayer, ct)
                                : observe(latest, returnPlayer, ct)))
                                SetStatus("running", "cloud_camera_path_missing", returnPlayer);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            // A cancellation that was not requested through ct comes from an
                            // acknowledgement timeout. It becomes an IOException, which
                            // RunCoreAsync reports as camera_failed.
                            throw new IOException("Camera acknowledgement timed out.");
                        }
                        continue;
                    }

                    var duration = GameJson.P(focus, "duration_s");
                    var delay = GameJson.P(focus, "start_delay_s");
                    // A server cinematic needs client cinematics, a map listed in cinematicMaps,
                    // and numeric duration and delay values.
                    if (
                        clientCinematics == null
                        || !cinematicMaps.Contains(mapName)
                        || duration.ValueKind != JsonValueKind.Number
                        || delay.ValueKind != JsonValueKind.Number
                    )
                    {
                        SetStatus("waiting", "cloud_unsupported_focus");
                        continue;
                    }

                    try
                    {
                        if (await clientCinematics.StartServerAsync(
                            latest,
                            pathId,
                            GameJson.N(duration, double.NaN),
                            GameJson.N(delay, double.NaN),
                            returnPlayer,
                            ct
                        ))
                        {
                            // Starting a cinematic clears any pending forced resume cut.
                            resume = false;
                            SetStatus("cinematic", "cloud_server_cinematic");
                        }
                        else
                        {
                            SetStatus("waiting", "cloud_unsupported_focus");
                        }
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new IOException("Cinematic acknowledgement timed out.");
                    }
                    continue;
                }

                if (kind != "player")
                {
                    SetStatus("waiting", "cloud_unsupported_focus");
                    continue;
                }

                // A player focus is applied only if the id passes ValidPlayer in both the current
                // and the requested snapshot, and both are live.
                var steamid = GameJson.S(GameJson.P(focus, "steamid"));
                if (
                    !LivePhase(latest.State)
                    || !LivePhase(request.Snapshot.State)
                    || !ValidPlayer(steamid, latest.State)
                    || !ValidPlayer(steamid, request.Snapshot.State)
                )
                    continue;
                // The focus is remembered even when no cut follows, so the cinematic code knows
                // the latest chosen player.
                clientCinematics?.RememberPlayerFocus(steamid);
                // resume forces a cut after a pause or a finished cinematic, even when the cloud
                // reports no change.
                if (
                    GameJson.P(message, "changed") is not { ValueKind: JsonValueKind.True }
                    && !resume
                )
                    continue;
                try
                {
                    if (!await (clientCinematics?.Active == true
                        ? clientCinematics.CutToAsync(latest, steamid, ct)
                        : observe(latest, steamid, ct)))
                        continue;
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new IOException("Camera acknowledgement timed out.");
                }
                resume = false;
                SetStatus("running", "cloud_player", steamid);
            }
            finally
            {
                gate.Release();
            }
        }
    }


    /// <summary>
    /// Picks the same target as the inline receive-loop code: a cinematic cut while one is active,
    /// otherwise observe.
    /// </summary>
    private ValueTask<bool> ApplyPlayerAsync(
        GameSnapshot snapshot,
        string id,
        CancellationToken ct
    ) => clientCinematics?.Active == true
        ? clientCinematics.CutToAsync(snapshot, id, ct)
        : observe(snapshot, id, ct);

    /// <summary>
    /// Waits for a queued reason and throws it as a RegieException, which ends whatever awaits this
    /// task.
    /// </summary>
    private async Task ReconnectAsync(CancellationToken ct)
    {
        var reason = await reconnectRequests.Reader.ReadAsync(ct);
        throw new RegieException(reason);
    }

    /// <summary>
    /// Called with the gate held; starts a background refresh tied to the run's cancellation rather
    /// than to the receive loop's.
    /// </summary>
    private void RequestCameraRefresh()
    {
        if (assetRefreshRequested || refreshCameraAssets == null)
            return;
        assetRefreshRequested = true;
        assetRefresh = RefreshCameraAssetsAsync(runCancellation);
    }

    private async Task RefreshCameraAssetsAsync(CancellationToken ct)
    {
        try
        {
            // The fetch runs outside the gate, so decisions are not blocked while assets download.
            var refreshed = await refreshCameraAssets!(ct);
            await gate.WaitAsync(ct);
            try
            {
                // Receiving the very same instance back means nothing changed, so no reconnect is
                // asked for.
                if (ReferenceEquals(refreshed, cameraAssets))
                    return;
                // The cinematics get the new assets before they are published, and then in-flight
                // requests are invalidated and a new connection is requested.
                if (clientCinematics != null)
                    await clientCinematics.SetAssetsAsync(refreshed, ct);
                Volatile.Write(ref cameraAssets, refreshed);
                pending.Clear();
                epoch++;
                reconnectRequests.Writer.TryWrite("camera_assets_changed");
            }
            finally
            {
                gate.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (RalroliaApiException ex) when (ex.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // An auth rejection stops the whole director by cancelling lifetime. Other failures
            // only report a retry status.
            SetStatus("stopped", "cloud_auth_failed");
            await lifetime.CancelAsync();
        }
        catch
        {
            SetStatus("waiting", "cloud_camera_assets_retry");
        }
    }

    /// <summary>
    /// Sends a new access token over the open socket every authInterval and remembers it for
    /// response tracing.
    /// </summary>
    private async Task AuthLoopAsync(WebSocket socket, CancellationToken ct)
    {
        using var timer = new PeriodicTimer(authInterval);
        while (await timer.WaitForNextTickAsync(ct))
        {
            string token;
            try
            {
                token = await accessToken(false, ct);
            }
            catch (HttpRequestException)
            {
                SetStatus("waiting", "cloud_auth_retry");
                continue;
            }
            catch (RalroliaApiException ex) when ((int)ex.Status >= 500)
            {
                SetStatus("waiting", "cloud_auth_retry");
                continue;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                SetStatus("waiting", "cloud_auth_retry");
                continue;
            }
            // Recorded before the send, so replies that arrive during the rotation can be traced
            // against both tokens.
            RememberTraceToken(token);
            await SendAsync(socket, new { type = "auth", access_token = token }, ct);
        }
    }

    /// <summary>
    /// Every 50 ms, advances client cinematics with the latest snapshot and turns their start and
    /// finish into status changes.
    /// </summary>
    private async Task PhaseLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        while (await timer.WaitForNextTickAsync(ct))
        {
            if (clientCinematics == null)
                continue;
            await gate.WaitAsync(ct);
            try
            {
                if (!connectedOnce || latest is not { } snapshot)
                    continue;
                // Captured before ProcessAsync, so a cinematic ending during this tick can be told
                // apart from one that never ran.
                var wasActive = clientCinematics.Active;
                var wasServer = clientCinematics.ServerActive;
                try
                {
                    await clientCinematics.ProcessAsync(snapshot, paused, Fresh(snapshot), ct);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new IOException("Client camera acknowledgement timed out.");
                }
                // Reports a cinematic once, when it becomes active, labelled as server or client
                // depending on ServerActive.
                if (clientCinematics.Active && Status.State != "cinematic")
                {
                    SetStatus(
                        "cinematic",
                        clientCinematics.ServerActive
                            ? "cloud_server_cinematic"
                            : "client_phase_cinematic"
                    );
                    continue;
                }
                if (wasActive && !clientCinematics.Active)
                {
                    // Setting resume makes the next valid player decision cut back, even if the
                    // cloud marks it unchanged.
                    resume = true;
                    SetStatus(
                        paused ? "manual" : "running",
                        paused
                            ? "operator_pause"
                            : wasServer
                                ? "cloud_server_cinematic_finished"
                                : "client_cinematic_finished"
                    );
                }
            }
            finally
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Pauses client cinematics on shutdown, waiting at most 3 seconds in total for both the gate
    /// and the pause.
    /// </summary>
    private async Task ReleaseClientCinematicsAsync()
    {
        if (clientCinematics is null) return;
        using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        await gate.WaitAsync(cleanup.Token);
        try
        {
            await clientCinematics.PauseAsync(cleanup.Token);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Applies new options under the gate, passing the current pause state so that the cinematics
    /// can respect it.
    /// </summary>
    public async ValueTask SetCinematicsAsync(
        CinematicOptions options,
        CancellationToken ct = default
    )
    {
        await gate.WaitAsync(ct);
        try
        {
            if (clientCinematics != null)
                await clientCinematics.SetOptionsAsync(options, paused, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Besides setting options, a change of liveCinematics invalidates in-flight requests and
    /// reconnects, but only while assets exist and the run is still in progress.
    /// </summary>
    public async ValueTask ConfigureCinematicsAsync(
        CinematicOptions options,
        bool liveCinematics,
        CancellationToken ct = default
    )
    {
        await gate.WaitAsync(ct);
        try
        {
            if (clientCinematics != null)
                await clientCinematics.SetOptionsAsync(options, paused, ct);
            if (this.liveCinematics == liveCinematics)
                return;
            Volatile.Write(ref this.liveCinematics, liveCinematics);
            if (cameraAssets != null
                && running is { IsCompleted: false })
            {
                pending.Clear();
                epoch++;
                reconnectRequests.Writer.TryWrite("camera_preferences_changed");
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The size check happens before sendGate is taken, so an oversized message ends the session
    /// without blocking other senders. Each send is limited to 10 seconds.
    /// </summary>
    private async Task SendAsync(WebSocket socket, object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        if (bytes.Length > MaximumMessageBytes)
            throw new RegieException("message_too_large");
        await sendGate.WaitAsync(ct);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            await socket.SendAsync(
                bytes.AsMemory(),
                WebSocketMessageType.Text,
                true,
                timeout.Token
            );
        }
        finally
        {
            sendGate.Release();
        }
    }

    /// <summary>
    /// Reassembles one text message through an 8 KiB buffer; for example, frames of 8192, 8192 and
    /// 100 bytes give a 16,484-byte message, which is then parsed.
    /// </summary>
    internal static async Task<JsonElement> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        using var message = new MemoryStream();
        var buffer = new byte[8192];
        ValueWebSocketReceiveResult r;
        do
        {
            r = await socket.ReceiveAsync(buffer.AsMemory(), ct);
            if (r.MessageType == WebSocketMessageType.Close)
                throw Closed(socket.CloseStatus is { } status ? (int)status : 1006);
            // Binary frames, and any message that would grow past the limit, end the session as a
            // protocol error.
            if (r.MessageType != WebSocketMessageType.Text || message.Length + r.Count > MaximumMessageBytes)
                throw new RegieException("protocol");
            message.Write(buffer, 0, r.Count);
        } while (!r.EndOfMessage);
        using var doc = JsonDocument.Parse(message.ToArray());
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new RegieException("protocol");
        // Cloned because the document, and the element's backing memory, are disposed when this
        // method returns.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Repeating the same token leaves previous untouched, so previous always holds the last
    /// distinct token.
    /// </summary>
    private void RememberTraceToken(string token)
    {
        lock (traceTokenGate)
        {
            if (currentTraceToken == token) return;
            previousTraceToken = currentTraceToken;
            currentTraceToken = token;
        }
    }

    /// <summary>
    /// Receives a message and, when tracing is on, records it with the connection number and both
    /// tokens read under the lock.
    /// </summary>
    private async Task<JsonElement> ReceiveResponseAsync(WebSocket socket, CancellationToken ct)
    {
        var message = await ReceiveAsync(socket, ct);
        if (responseTrace != null)
        {
            string current, previous;
            lock (traceTokenGate) { current = currentTraceToken; previous = previousTraceToken; }
            responseTrace.Record(message, traceConnection, current, previous);
        }
        return message;
    }

    /// <summary>
    /// Maps close codes to reasons: for example, 4409 becomes "replaced" and 1000 becomes "closed",
    /// while any unlisted code, such as 1006, becomes "unavailable".
    /// </summary>
    private static RegieException Closed(int code) =>
        new(
            code switch
            {
                4401 => "unauthorized",
                4403 => "forbidden",
                4409 => "replaced",
                4429 => "rate_limit",
                1000 => "closed",
                1002 => "protocol",
                _ => "unavailable",
            }
        );

    /// <summary>
    /// With the default 2 seconds, a snapshot captured 2.5 seconds ago is stale. One stamped 0.5
    /// seconds in the future is accepted, but one stamped 1.5 seconds ahead is rejected.
    /// </summary>
    private bool Fresh(GameSnapshot s) =>
        s.IsFresh
        && DateTimeOffset.UtcNow - s.CapturedAt <= maximumAge
        && s.CapturedAt <= DateTimeOffset.UtcNow.AddSeconds(1);

    /// <summary>
    /// One in-flight request: the snapshot sent, its exact captured_at value and the epoch at send
    /// time.
    /// </summary>
    private sealed record Pending(GameSnapshot Snapshot, double Timestamp, long Epoch);

    /// <summary>
    /// Ends a session with a short reason code in Reason; the message text is the same for every
    /// reason.
    /// </summary>
    private sealed class RegieException : Exception
    {
        public RegieException(string reason)
            : base("Ralrolia cloud session ended.")
        {
            Reason = reason;
        }

        public string Reason { get; }
    }

    /// <summary>
    /// Two snapshots share a context only when session, context, map name and round all match.
    /// </summary>
    private static bool SameContext(GameSnapshot a, GameSnapshot b) =>
        a.SessionId == b.SessionId
        && a.ContextId == b.ContextId
        && GameJson.S(GameJson.P(GameJson.P(a.State, "map"), "name"))
            == GameJson.S(GameJson.P(GameJson.P(b.State, "map"), "name"))
        && GameJson.S(GameJson.P(GameJson.P(a.State, "map"), "round"))
            == GameJson.S(GameJson.P(GameJson.P(b.State, "map"), "round"));

    /// <summary>
    /// Requires a 17-character all-ASCII-digit id that has an object entry under allplayers with
    /// health above zero in that state.
    /// </summary>
    private static bool ValidPlayer(string id, JsonElement state)
    {
        return id.Length == 17
            && id.All(c => c is >= '0' and <= '9')
            && GameJson.P(GameJson.P(state, "allplayers"), id) is { ValueKind: JsonValueKind.Object }
            && GameJson.N(
                    GameJson.P(GameJson.P(GameJson.P(GameJson.P(state, "allplayers"), id), "state"), "health")
            ) > 0;
    }

    /// <summary>
    /// Live means both round and map are in phase live, a map name is present, and the countdown
    /// phase is neither paused nor anything containing timeout, compared case-insensitively.
    /// </summary>
    private static bool LivePhase(JsonElement state) =>
        GameJson.S(GameJson.P(GameJson.P(state, "round"), "phase")) == "live"
        && GameJson.S(GameJson.P(GameJson.P(state, "map"), "name")).Length > 0
        && GameJson.S(GameJson.P(GameJson.P(state, "map"), "phase")) == "live"
        && !GameJson.S(GameJson.P(GameJson.P(state, "phase_countdowns"), "phase")).Contains(
            "timeout",
            StringComparison.OrdinalIgnoreCase
        )
        && GameJson.S(GameJson.P(GameJson.P(state, "phase_countdowns"), "phase")) != "paused";

    /// <summary>
    /// Copies the state while dropping, at every depth and case-insensitively, any property named
    /// auth or containing token, secret or password. For example, AccessToken is dropped but author
    /// is kept; array items are walked as well.
    /// </summary>
    private static JsonElement Sanitize(JsonElement state)
    {
        void Write(Utf8JsonWriter w, JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                w.WriteStartObject();
                foreach (var p in value.EnumerateObject())
                    if (
                        !p.Name.Equals("auth", StringComparison.OrdinalIgnoreCase)
                        && !p.Name.Contains("token", StringComparison.OrdinalIgnoreCase)
                        && !p.Name.Contains("secret", StringComparison.OrdinalIgnoreCase)
                        && !p.Name.Contains("password", StringComparison.OrdinalIgnoreCase)
                    )
                    {
                        w.WritePropertyName(p.Name);
                        Write(w, p.Value);
                    }

                w.WriteEndObject();
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                w.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                    Write(w, item);

                w.WriteEndArray();
            }
            else
                value.WriteTo(w);
        }

        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, which flushes every written byte.
        using (var writer = new Utf8JsonWriter(stream))
            Write(writer, state);

        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// A manual takeover with a no-op command.
    /// </summary>
    public async ValueTask PauseAsync(CancellationToken ct = default)
    {
        await ExecuteManualAsync(_ => ValueTask.CompletedTask, ct);
    }

    /// <summary>
    /// Pauses cloud control, invalidates replies through epoch, pauses client cinematics and then
    /// runs the command, all while holding the gate, so no decision can interleave.
    /// </summary>
    public async ValueTask ExecuteManualAsync(
        Func<CancellationToken, ValueTask> command,
        CancellationToken ct = default
    )
    {
        await gate.WaitAsync(ct);
        try
        {
            paused = true;
            resume = false;
            epoch++;
            if (clientCinematics != null)
                await clientCinematics.PauseAsync(ct);
            SetStatus("manual", "operator_pause");
            await command(ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Clears the pause and sets resume, so the next valid player decision cuts even if the cloud
    /// marks it unchanged.
    /// </summary>
    public async ValueTask ResumeAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            paused = false;
            resume = true;
            epoch++;
            SetStatus("running", "resumed");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Each handler is invoked separately, so one that throws does not stop the others from being
    /// called.
    /// </summary>
    private void SetStatus(string state, string reason, string? owner = null)
    {
        Status = new(state, owner, reason, null);
        foreach (
            var handler in Updated?.GetInvocationList() ?? Array.Empty<Delegate>()
        )
            try
            {
                ((Action<DirectorUpdate>)handler)(Status);
            }
            catch { }
    }

    /// <summary>
    /// Disposal runs once: it cancels lifetime, waits for the run and ignores cancellation.
    /// lifetime is disposed even if the run fails.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task? cloudTaskToAwait;
        lock (lifetime)
        {
            if (disposed)
                return;
            disposed = true;
            cloudTaskToAwait = running;
        }

        await lifetime.CancelAsync();
        try
        {
            if (cloudTaskToAwait != null)
                await cloudTaskToAwait;
        }
        catch (OperationCanceledException) { }
        finally
        {
            lifetime.Dispose();
        }
    }
}
