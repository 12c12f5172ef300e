/*
 * Connects a HUD package to its host through SignalR streams and turns each pushed item into a
 * typed update. Every watch method goes through StreamCore, which repeats a cycle: reset any
 * per-connection state, send an HTTP preflight that checks compatibility and reads host features,
 * start a hub connection, stream and convert items, then wait and reconnect after a transport
 * failure. The V3 watchers keep a state object that applies each decoded message, and the reset
 * callback rebuilds it for every new connection. The recording watcher runs the stream in a
 * background pump that feeds a one-slot channel. Connection changes and optional processing
 * timings are reported through events and a callback.
 */
using System.Collections.Frozen;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

public sealed class HudClient
{
    private readonly HttpClient http;
    private readonly Uri address;

    /// <summary>
    /// Identity is derived from the package address. HostFeatures stays empty until a preflight
    /// succeeds.
    /// </summary>
    public HudClient(HttpClient http, Uri packageAddress)
    {
        this.http = http;
        address = packageAddress;
        Identity = HudIdentity.FromUri(address);
        HostFeatures = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);
    }

    public HudIdentity Identity { get; }
    /// <summary>
    /// Shared by every stream of this instance. Each connection attempt clears it and then refills
    /// it from its own preflight, so the most recent attempt on any channel decides its contents.
    /// </summary>
    public IReadOnlySet<string> HostFeatures { get; private set; }
    public bool SupportsFeature(string feature) => HostFeatures.Contains(feature);
    public event Action<string, HudConnectionStatus>? ConnectionChanged;
    public event Action<string, Exception>? ConnectionFailed;
    public Action<HudProcessingMeasurement>? ProcessingMeasured { get; set; }
    /// <summary>
    /// The copy shares the HttpClient and address and carries over ProcessingMeasured. Event
    /// subscribers and HostFeatures are not carried over.
    /// </summary>
    internal HudClient CreateSessionClient() => new(http, address)
    {
        ProcessingMeasured = ProcessingMeasured,
    };

    /// <summary>
    /// v2 snapshots are passed through unchanged and need no reset, because no state is kept
    /// between items.
    /// </summary>
    public IAsyncEnumerable<LiveSnapshot> WatchAsync(CancellationToken token = default) =>
        Stream<LiveSnapshot>("live", "/hud-live/v2", [], token);

    /// <summary>
    /// Serializer options for all V3 payloads. A null where the annotations say non-null, or a
    /// missing required constructor parameter, raises JsonException. StreamCore treats that as a
    /// reason to drop the connection and reconnect.
    /// </summary>
    private static readonly HudSdkJson V3Json = new(new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
    });

    /// <summary>
    /// Pulls session, round and phase from a snapshot. A null Game or Countdown gives null round
    /// and phase.
    /// </summary>
    private static void Report(
        Action<HudProcessingMeasurement> observer,
        long started,
        long decoded,
        HudSessionKindV3 kind,
        LiveSnapshot snapshot)
    {
        Report(observer, started, decoded,
            kind, snapshot.SessionId, snapshot.Game?.RoundNumber,
            snapshot.Game?.Countdown?.Phase);
    }

    private static void Report(
        Action<HudProcessingMeasurement> observer,
        long started,
        long decoded,
        HudSessionKindV3 kind,
        Guid session,
        int? round,
        CountdownPhase? phase)
    {
        // Taken when Report is called, so the Reducer stage covers everything between decoding and
        // this call. For example, started=0, decoded=3 ms and reduced=5 ms report Deserialize 3 ms
        // and Reducer 2 ms.
        long reduced = System.Diagnostics.Stopwatch.GetTimestamp();
        try
        {
            observer(new(HudProcessingStage.Deserialize,
                System.Diagnostics.Stopwatch.GetElapsedTime(started, decoded).TotalMilliseconds,
                kind, session, round, phase));
            observer(new(HudProcessingStage.Reducer,
                System.Diagnostics.Stopwatch.GetElapsedTime(decoded, reduced).TotalMilliseconds,
                kind, session, round, phase));
        }
        catch (Exception)
        {
            // A faulty diagnostics sink must never alter HUD delivery.
        }
    }

    public IAsyncEnumerable<HudPanelMessage> WatchPanelAsync(CancellationToken token = default) =>
        Stream<HudPanelMessage>("panel", "/hud-live/panels", [Identity.Id, Identity.Version],
            token);

    /// <summary>
    /// Accepts only a single file name directly under "/cast-media/". "/cast-media/a.png" resolves
    /// against the package address's host root because of the leading slash. "/cast-media/x/a.png"
    /// is rejected because the text after the 12-character prefix contains '/'.
    /// </summary>
    public Uri Media(string relative)
    {
        if (!relative.StartsWith("/cast-media/", StringComparison.Ordinal) ||
            relative.Contains("..") ||
            relative.Contains('\\') ||
            relative.Contains('?') ||
            relative.Contains('#') ||
            relative.Contains('%') ||
            relative[12..].Contains('/'))
            throw new ArgumentException("Expected a local cast-media path.", nameof(relative));
        return new(address, relative);
    }

    private IAsyncEnumerable<T> Stream<T>(
        string channel,
        string path,
        object?[] arguments,
        CancellationToken token) =>
        StreamCore<T, T>(channel, path, arguments, value => value, null, token);

    public async IAsyncEnumerable<HudRecordingState> WatchRecordingAsync(
        string matchId,
        string map,
        HudRecordingSelection? selection = null,
        [EnumeratorCancellation] CancellationToken token = default)
    {
        // Because this is an async iterator, these checks run on the first MoveNextAsync and not
        // when the method is called.
        HudRecordingRequest.Validate(matchId, map);
        selection ??= HudRecordingSelection.All;
        selection.Validate();
        // Linked to the caller's token so the finally block can stop the pump when the consumer
        // stops early, even if the caller's token never fires.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Capacity 1 with DropOldest means a slow consumer only ever sees the newest state.
        // Intermediate states, including snapshots, can be discarded.
        var states = Channel.CreateBounded<HudRecordingState>(
            new BoundedChannelOptions(1)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.DropOldest,
            });
        // The lambdas below capture this variable, so the reassignment done by reset takes effect
        // on the next connection.
        var reducer = new HudRecordingReducer(matchId, map, selection);
        var pump = PumpRecordingAsync();
        // These track the last delivered stream id and status. Starting from Guid.Empty and the
        // default status makes the first state count as a restart unless it happens to match both.
        Guid current = Guid.Empty;
        HudRoundHistoryStatus status = default;
        try
        {
            await foreach (var state in states.Reader.ReadAllAsync(token))
            {
                token.ThrowIfCancellationRequested();
                // Because a snapshot may have been dropped from the channel, the consumer is also
                // told to restart whenever the stream id or status changes from the last delivered
                // state.
                bool restart = state.IsSnapshot || state.StreamId != current ||
                    state.Status != status;
                current = state.StreamId;
                status = state.Status;
                yield return state with { IsSnapshot = restart };
            }
        }
        finally
        {
            // Cancel first, then await the pump, so the hub connection is shut down before
            // disposal of this enumerator completes. The pump treats this cancellation as a normal
            // stop.
            lifetime.Cancel();
            await pump;
        }

        async Task PumpRecordingAsync()
        {
            try
            {
                // The selection is sent as a hub argument. Each raw element goes through the
                // current reducer, and a null message throws a sync exception, which makes
                // StreamCore reconnect with a fresh reducer.
                await foreach (var state in StreamCore<JsonElement, HudRecordingState>(
                    "recording", "/hud-live/recordings",
                    [Identity.Id, Identity.Version, matchId, map, selection],
                    raw =>
                        reducer.Apply(raw.Deserialize(V3Json.HudRecordingMessage)
                            ?? throw new HudV3SyncException("Missing recording push.")),
                    () => reducer = new(matchId, map, selection),
                    lifetime.Token))
                {
                    // Apply can return null. Such results are skipped and not published.
                    if (state is not null)
                        states.Writer.TryWrite(state);
                }
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Completing with the error makes the consumer's ReadAllAsync throw it. The
                // TryComplete in the finally then has no effect.
                states.Writer.TryComplete(ex);
                return;
            }
            finally
            {
                states.Writer.TryComplete();
            }
        }
    }

    /// <summary>
    /// Uses the "WatchHud" hub method and passes prepare into each Apply. It yields the graph
    /// together with panel, view and options.
    /// </summary>
    internal async IAsyncEnumerable<HudSessionGraphUpdateV3> WatchSessionGraphV3Async(
        Action<JsonElement> prepare,
        [EnumeratorCancellation] CancellationToken token)
    {
        var state = new HudSessionStateV3(Identity.Id, Identity.Version);
        await foreach (var update in StreamCore<JsonElement, HudSessionGraphUpdateV3>(
            "session", "/hud-live/v3",
            [Identity.Id, Identity.Version], raw =>
        {
            // The observer is read once per message so that the same delegate decides both timing
            // and reporting. Timestamps stay 0 when no one is observing.
            Action<HudProcessingMeasurement>? observer = ProcessingMeasured;
            long started = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            var message = raw.Deserialize(V3Json.HudSessionMessageV3)
                ?? throw new HudV3SyncException("A v3 HUD session message cannot be null.");
            long decoded = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            state.Apply(message, prepare);
            var graph = state.Graph;
            if (observer is not null)
            {
                Report(
                    observer, started, decoded,
                    message.Kind, graph.SessionId, graph.Info?.RoundNumber,
                    graph.Clock?.Countdown?.Phase);
            }
            return new HudSessionGraphUpdateV3(message, graph,
                state.Panel, state.View, state.Options);
        },
        () => state = new(Identity.Id, Identity.Version), token, "WatchHud"))
            yield return update;
    }

    /// <summary>
    /// Uses the same hub stream as the graph variant but yields the flat snapshot. Its state is
    /// likewise rebuilt on each reconnect.
    /// </summary>
    public async IAsyncEnumerable<HudSessionUpdateV3> WatchSessionV3Async(
        [EnumeratorCancellation] CancellationToken token = default)
    {
        var state = new HudSessionStateV3(Identity.Id, Identity.Version);
        await foreach (var update in StreamCore<JsonElement, HudSessionUpdateV3>(
            "session", "/hud-live/v3",
            [Identity.Id, Identity.Version], raw =>
        {
            Action<HudProcessingMeasurement>? observer = ProcessingMeasured;
            long started = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            var message = raw.Deserialize(V3Json.HudSessionMessageV3)
                ?? throw new HudV3SyncException("A v3 HUD session message cannot be null.");
            long decoded = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            state.Apply(message);
            if (observer is not null)
                Report(observer, started, decoded, message.Kind, state.Snapshot);
            return new HudSessionUpdateV3(message, state.Snapshot,
                state.Panel, state.View, state.Options);
        },
        () => state = new(Identity.Id, Identity.Version), token, "WatchHud"))
            yield return update;
    }

    /// <summary>
    /// The "live" channel sends no hub arguments. For reporting, Snapshot messages map to the
    /// Snapshot kind and every other kind is reported as Game.
    /// </summary>
    public async IAsyncEnumerable<HudV3Update> WatchV3Async(
        [EnumeratorCancellation] CancellationToken token = default)
    {
        var state = new HudV3State();
        await foreach (var update in StreamCore<JsonElement, HudV3Update>(
            "live", "/hud-live/v3", [], raw =>
        {
            Action<HudProcessingMeasurement>? observer = ProcessingMeasured;
            long started = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            var message = raw.Deserialize(V3Json.HudMessageV3)
                ?? throw new HudV3SyncException("A v3 message cannot be null.");
            long decoded = observer is null ? 0 : System.Diagnostics.Stopwatch.GetTimestamp();
            var snapshot = state.Apply(message);
            if (observer is not null)
            {
                Report(
                    observer,
                    started,
                    decoded,
                    message.Kind == HudMessageKindV3.Snapshot
                        ? HudSessionKindV3.Snapshot
                        : HudSessionKindV3.Game,
                    snapshot);
            }
            return new HudV3Update(message, snapshot);
        }, () => state = new(), token))
            yield return update;
    }

    private async IAsyncEnumerable<T> StreamCore<TWire, T>(
        string channel,
        string path,
        object?[] arguments,
        Func<TWire, T> receive,
        Action? reset,
        [EnumeratorCancellation]
        CancellationToken token,
        string method = "Watch")
    {
        // Reconnect delays in milliseconds for the session and recording channels. Five straight
        // failures wait 1000, 2000, 5000, 10000 and 10000, because the index is capped at the last
        // entry. Other channels always wait 1000.
        var backoff = new[] { 1000, 2000, 5000, 10000 };
        int attempts = 0;
        bool reconnected = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Runs before each attempt so reducer state from an earlier connection never mixes
                // with the new stream.
                reset?.Invoke();
                // Clearing first keeps stale features from surviving a failed preflight.
                HostFeatures = Array.Empty<string>().ToFrozenSet(StringComparer.Ordinal);
                ConnectionChanged?.Invoke(channel, reconnected
                    ? HudConnectionStatus.Reconnecting : HudConnectionStatus.Connecting);
                // A new connection is built for every attempt and disposed at the end of that loop
                // iteration.
                await using var connection = new HubConnectionBuilder()
                    .WithUrl(new Uri(address, path), options =>
                    {
                        // These two channels use WebSockets only and skip the negotiate request.
                        if (channel is "session" or "recording")
                        {
                            options.Transports = HttpTransportType.WebSockets;
                            options.SkipNegotiation = true;
                        }
                    })
                    .AddJsonProtocol(options => options.PayloadSerializerOptions
                        .TypeInfoResolverChain.Insert(0, HudSdkJson.Default))
                    .Build();
                // Stays null when any setup step fails, and the code then goes straight to the
                // reconnect delay.
                IAsyncEnumerator<TWire>? enumerator = null;
                try
                {
                    // The preflight sends the HUD identity headers. A 409 becomes a compatibility
                    // error carrying the response body. Other error statuses throw
                    // HttpRequestException from EnsureSuccessStatusCode, which counts as a
                    // transport failure.
                    using (var preflightRequest = new HttpRequestMessage(
                        HttpMethod.Post, new Uri(address, "/hud-browser/session")))
                    {
                        preflightRequest.Headers.Add("X-DORVIDEX-HUD", "1");
                        preflightRequest.Headers.Add(
                            "X-DORVIDEX-HUD-Id", Identity.Id);
                        preflightRequest.Headers.Add(
                            "X-DORVIDEX-HUD-Version", Identity.Version);
                        using var preflight = await http.SendAsync(preflightRequest, token);
                        if (preflight.StatusCode == HttpStatusCode.Conflict)
                            throw new HudCompatibilityException(
                                await preflight.Content.ReadAsStringAsync(token));
                        preflight.EnsureSuccessStatusCode();
                        // The compatibility header must be present with exactly one value, "1".
                        if (!preflight.Headers.TryGetValues(
                            "X-DORVIDEX-HUD-Compatibility", out var compatibility) ||
                            !compatibility.SequenceEqual(["1"]))
                            throw new HudCompatibilityException(
                                "This HUD SDK requires an dorviDex host with HUD compatibility checking. Please update dorviDex.");
                        // Header values are split on commas, trimmed, and empty entries are
                        // dropped. For example, "a, b,,c" gives {a, b, c}, and repeated header
                        // values are merged.
                        HostFeatures = (preflight.Headers.TryGetValues(
                            "X-DORVIDEX-HUD-Features", out var features)
                            ? features.SelectMany(v => v.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                            : Array.Empty<string>())
                            .ToFrozenSet(StringComparer.Ordinal);
                        await connection.StartAsync(token);
                        enumerator = connection.StreamAsyncCore<TWire>(method, arguments, token)
                            .GetAsyncEnumerator(token);
                        ConnectionChanged?.Invoke(channel, HudConnectionStatus.Connected);
                    }
                }
                catch (HudCompatibilityException ex)
                {
                    ConnectionFailed?.Invoke(channel, ex);
                    throw;
                }
                catch (Exception ex) when (TransportFailure(ex, channel))
                {
                    if (!token.IsCancellationRequested)
                        ConnectionFailed?.Invoke(channel, ex);
                }
                if (enumerator is not null)
                {
                    await using (enumerator)
                    {
                        while (!token.IsCancellationRequested)
                        {
                            bool more;
                            // A broken read ends this connection and leads to a reconnect.
                            try { more = await enumerator.MoveNextAsync(); }
                            catch (Exception ex) when (TransportFailure(ex, channel))
                            {
                                if (!token.IsCancellationRequested)
                                    ConnectionFailed?.Invoke(channel, ex);
                                break;
                            }
                            // A server that completes its stream normally also leads to a
                            // reconnect.
                            if (!more) break;
                            T update;
                            // Decode and sync errors end only this connection. The next attempt
                            // starts with state rebuilt by reset.
                            try { update = receive(enumerator.Current); }
                            catch (HudV3SyncException
                                ex) { ConnectionFailed?.Invoke(channel, ex); break; }
                            catch (JsonException ex) { ConnectionFailed?.Invoke(channel, ex); break; }
                            // Only session snapshots and recording snapshots reset the backoff, so
                            // a connection that delivers one of them starts again from the 1000 ms
                            // delay.
                            if (update is HudSessionUpdateV3 { IsSnapshot: true } or
                                HudRecordingState { IsSnapshot: true })
                                attempts = 0;
                            yield return update;
                        }
                    }
                }
                if (token.IsCancellationRequested) break;
                reconnected = true;
                ConnectionChanged?.Invoke(channel, HudConnectionStatus.Reconnecting);
                // Reached after a failed setup, a broken read or the end of the stream, unless
                // cancellation was requested.
                int delayMs = channel is "session" or "recording"
                    ? backoff[Math.Min(attempts++, backoff.Length - 1)] : 1000;
                try { await Task.Delay(delayMs, token); }
                catch (OperationCanceledException) { break; }
            }
        }
        finally
        {
            // Runs on every exit, including thrown exceptions and early disposal by the consumer.
            ConnectionChanged?.Invoke(channel, HudConnectionStatus.Stopped);
        }
    }

    /// <summary>
    /// The first group of exception types applies to every channel. Because &amp;&amp; binds
    /// tighter than ||, AggregateException, TimeoutException and NotSupportedException count as
    /// transport failures only on the session and recording channels.
    /// </summary>
    private static bool TransportFailure(Exception e, string channel) =>
        e is HttpRequestException or
            IOException or InvalidOperationException or JsonException or HubException or
            System.Net.WebSockets.WebSocketException or OperationCanceledException ||
        channel is "session" or "recording" &&
            e is AggregateException or TimeoutException or NotSupportedException;
}
