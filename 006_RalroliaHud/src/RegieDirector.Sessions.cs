using System.Net;
using System.Text.Json;

namespace Ralrolia.Hud;

public sealed partial class RegieDirector
{
    /// <summary>Connects to the cloud director's own endpoint with the account's access token.</summary>
    public RegieDirector(
        Func<bool, CancellationToken, Task<string>> accessToken,
        Func<GameSnapshot, string, CancellationToken, ValueTask<bool>> observe,
        TimeSpan? maximumAge = null,
        RalroliaResponseTrace? responseTrace = null,
        IHudCameraControl? camera = null,
        Func<GameSnapshot, bool>? cameraScope = null,
        CinematicOptions? phaseOptions = null,
        CloudCameraAssets? cameraAssets = null,
        Func<CancellationToken, Task<CloudCameraAssets>>? refreshCameraAssets = null,
        bool liveCinematics = true)
        : this(accessToken, observe, ConnectAsync, maximumAge, null, responseTrace, camera, cameraScope,
            phaseOptions, cameraAssets, refreshCameraAssets, liveCinematics)
    {
    }

    /// <summary>
    /// Runs one cloud session after another until the run ends. Lost connections, rate limits and
    /// response timeouts reconnect with a backoff of 1 s doubling up to 30 s; match, asset and
    /// preference changes reconnect at once; a first unauthorized close retries with a forced token
    /// refresh. Any other reason stops the director with status "cloud_" + reason.
    /// </summary>
    private async Task SessionsAsync(CancellationToken ct)
    {
        var backoff = TimeSpan.FromSeconds(1);
        var refresh = false;
        while (true)
        {
            string reason;
            try
            {
                string token;
                try { token = await accessToken(refresh, ct); }
                catch (Exception e) when (e is InvalidOperationException
                    or RalroliaApiException { Status: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                { throw new RegieException("auth_failed"); }
                RememberTraceToken(token);
                using var socket = await connect(token, ct);
                traceConnection = responseTrace?.BeginConnection() ?? 0;
                IReadOnlySet<string> maps;
                object hello;
                await gate.WaitAsync(ct);
                try
                {
                    // Sequence numbers restart per socket, so requests of the old socket are void.
                    pending.Clear();
                    epoch++;
                    while (reconnectRequests.Reader.TryRead(out _)) { }
                    connectedOnce = true;
                    var assets = Volatile.Read(ref cameraAssets);
                    maps = Volatile.Read(ref liveCinematics) && assets is not null ? assets.Maps.ToHashSet() : [];
                    // Tells the cloud which camera paths it may choose on this connection.
                    hello = new
                    {
                        type = "hello",
                        live_cinematics = maps.Count > 0,
                        camera_version = assets?.Version,
                        camera_paths = maps.ToDictionary(m => m, m => assets!.PathsFor(m).Select(p => p.Id).ToArray()),
                    };
                }
                finally { gate.Release(); }
                await SendAsync(socket, hello, ct);
                refresh = false;
                backoff = TimeSpan.FromSeconds(1);
                SetStatus("waiting", "cloud_connected");
                using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
                Task[] loops = [StateLoopAsync(socket, session.Token), ReceiveLoopAsync(socket, maps, session.Token),
                    AuthLoopAsync(socket, session.Token), ReconnectAsync(session.Token)];
                try { await await Task.WhenAny(loops); }
                finally
                {
                    await session.CancelAsync();
                    try { await Task.WhenAll(loops); } catch { }
                }
                reason = "unavailable";
            }
            // IOException means the camera output failed, which ends the run instead.
            catch (Exception e) when (!ct.IsCancellationRequested && e is not IOException)
            {
                reason = e switch { RegieException r => r.Reason, JsonException => "protocol", _ => "unavailable" };
            }
            if (reason is "unavailable" or "rate_limit" or "response_timeout")
            {
                SetStatus("waiting", "cloud_reconnecting");
                await Task.Delay(backoff, ct);
                backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
            }
            else if (reason is "match_changed" or "camera_assets_changed" or "camera_preferences_changed")
                SetStatus("waiting", "cloud_" + reason);
            else if (reason == "unauthorized" && !refresh)
                refresh = true;
            else
            {
                SetStatus("stopped", "cloud_" + reason);
                return;
            }
        }
    }
}
