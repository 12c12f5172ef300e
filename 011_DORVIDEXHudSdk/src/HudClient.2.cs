/*
 * Connects a HUD consumer to a server in three steps: it probes /health with a timeout, fetches
 * one full LiveSnapshot over HTTP GET /hud, and then starts a SignalR hub at /hud for pushed
 * frames. Hub frames arrive as strings and are decoded by HudWireCodec under a byte limit, then
 * raised as OnSnapshot or OnPanel. Health, fetch and decode failures are reported through
 * OnDecodeError as prefixed messages and are not thrown. ConnectAsync runs the whole start
 * sequence before it returns the instance, so the initial snapshot and the first connected
 * notification are raised before a caller can attach handlers.
 */
using Microsoft.AspNetCore.SignalR.Client;
using DORVIDEX.Hud.Sdk;
using DORVIDEX.Live.Contracts;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace DORVIDEX.Hud.Sdk;


public sealed class HudClient : IAsyncDisposable
{
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    private readonly HubConnection _connection;
    /// <summary>
    /// Defaults to three seconds and bounds only the /health probe, not GET /hud or the hub start.
    /// </summary>
    private readonly TimeSpan _healthTimeout;
    /// <summary>
    /// Passed to every hub frame decode; a frame whose UTF-8 byte count exceeds it is rejected
    /// before parsing.
    /// </summary>
    private readonly int _maxFrameBytes;

    public event Action<LiveSnapshot>? OnSnapshot;
    public event Action<HudPanelMessage>? OnPanel;
    public event Action? OnResync;
    public event Action<bool>? OnConnectionChange;
    public event Action<Exception?>? OnClosed;
    public event Action<string>? OnDecodeError;

    /// <summary>
    /// Reads the live hub state, so it can disagree with the last OnConnectionChange value, for
    /// example after an unhealthy start.
    /// </summary>
    public bool IsConnected => _connection.State == HubConnectionState.Connected;

    private HudClient(
        string baseUrl,
        HttpClient? http,
        TimeSpan? healthTimeout,
        int maxFrameBytes)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = http ?? new HttpClient();
        _healthTimeout = healthTimeout ?? TimeSpan.FromSeconds(3);
        _maxFrameBytes = maxFrameBytes;

        // Automatic reconnect drives the Reconnecting and Reconnected handlers below, which report
        // false and then true.
        _connection = new HubConnectionBuilder()
            .WithUrl(_baseUrl + "/hud")
            .WithAutomaticReconnect()
            .Build();

        // Handlers are registered before the hub starts, so frames sent right after the connection
        // is made are not missed.
        _connection.On<string>("SnapshotFrame", OnSnapshotFrame); 
        _connection.On<string>("PanelFrame", OnPanelFrame);
        // RefetchLatch carries no payload; it only tells subscribers to resync.
        _connection.On("RefetchLatch", () => OnResync?.Invoke());
        _connection.Reconnected += _ =>
        {
            OnConnectionChange?.Invoke(true);
            return Task.CompletedTask;
        };
        _connection.Reconnecting += _ =>
        {
            OnConnectionChange?.Invoke(false);
            return Task.CompletedTask;
        };
        // OnClosed fires before OnConnectionChange(false), so a handler for the second event can
        // already see the close reason.
        _connection.Closed += ex =>
        {
            OnClosed?.Invoke(ex);
            OnConnectionChange?.Invoke(false);
            return Task.CompletedTask;
        };
    }

    public static async Task<HudClient> ConnectAsync(
        HudClientOptions options,
        CancellationToken ct = default)
    {
        var client = new HudClient(
            options.BaseUrl,
            options.HttpClient,
            options.HealthTimeout,
            options.MaxFrameBytes);

        await client.StartAsync(ct).ConfigureAwait(false);
        return client;
    }

    // If server unhealthy or offline, tear it down
    // GET /hud (initial) -> ONE LiveSnapshot,
    // HubConnection at /hud, subscribe SnapshotFrame / PanelFrame / RefetchLatch / close-reopen.

    private void Teardown()
    {
        try
        {
            _connection.Remove("SnapshotFrame");
            _connection.Remove("PanelFrame");
            _connection.Remove("RefetchLatch");
            _connection.StopAsync().GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>
    /// Builds a client only to reuse ProbeHealthAsync; nothing subscribes to its events, so probe
    /// errors come back only as false.
    /// </summary>
    public static async Task<bool> IsAvailableAsync(
        string baseUrl,
        TimeSpan? healthTimeout = null,
        CancellationToken ct = default)
    {
        var client = new HudClient(
            baseUrl,
            http: null,
            healthTimeout,
            maxFrameBytes: 1024 * 1024);

        return await client.ProbeHealthAsync(ct).ConfigureAwait(false);
    }

    private async Task StartAsync(CancellationToken ct)
    {
        // 1) Probe /health — never await server first
        var healthy = await ProbeHealthAsync(ct).ConfigureAwait(false);
        // When the probe fails, the hub is never started and no snapshot is fetched, yet
        // ConnectAsync still returns the instance with IsConnected false.
        if (!healthy)
        {
            Teardown();
            return;
        }

        // 2) Initial FULL.
        try
        {
            // This path does not go through HudWireCodec, so the frame byte limit and the schema
            // version check do not apply to the full snapshot.
            var snapshot = await _http.GetFromJsonAsync(
                _baseUrl + "/hud",
                DORVIDEX.Hud.Sdk.HudSdkJson.Default.LiveSnapshot,
                ct);

            if (snapshot is not null)
                OnSnapshot?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            // The error is reported and not thrown, so the start goes on to the hub even without
            // an initial snapshot.
            OnDecodeError?.Invoke("HUD_FULL: " + ex.Message);
        }

        // 3) Connect SignalR for HOT frames.
        await _connection.StartAsync(ct).ConfigureAwait(false);
        OnConnectionChange?.Invoke(true);
    }


    private async Task<bool> ProbeHealthAsync(CancellationToken ct)
    {
        try
        {
            // A linked source lets either the caller's token or the timeout cancel the probe; both
            // end as OperationCanceledException and yield false with no OnDecodeError.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(_healthTimeout);

            using var response = await _http.GetAsync(_baseUrl + "/health", cts.Token)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
                return false;

            var health = await response.Content.ReadFromJsonAsync(
                HudSdkJson.Default.HudHealthResponse,
                cts.Token).ConfigureAwait(false);

            // A null body or an unhealthy response both yield false.
            return health?.IsHealthy() == true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception ex)
        {
            OnDecodeError?.Invoke("HUD_HEALTH: " + ex.Message);
            return false;
        }
    }



    /// <summary>
    /// OnSnapshot is raised inside the try, so an exception thrown by a subscriber is also reported
    /// as HUD_SNAPSHOT_FRAME and does not escape into the SignalR callback.
    /// </summary>
    private void OnSnapshotFrame(string frame)
    {
        try
        {
            var snapshot = HudWireCodec.DecodeSnapshotFrame(frame, _maxFrameBytes);
            OnSnapshot?.Invoke(snapshot);
        }
        catch (Exception ex)
        {
            OnDecodeError?.Invoke("HUD_SNAPSHOT_FRAME: " + ex.Message);
        }
    }

    private void OnPanelFrame(string frame)
    {
        try
        {
            var panel = HudWireCodec.DecodePanelFrame(frame, _maxFrameBytes);
            OnPanel?.Invoke(panel);
        }
        catch (Exception ex)
        {
            OnDecodeError?.Invoke("HUD_PANEL_FRAME: " + ex.Message);
        }
    }

    /// <summary>
    /// Only the hub connection is disposed here; _http is not touched.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _connection.DisposeAsync().ConfigureAwait(false);
    }
}
