using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// The path must start with "hud-packages/{id}/{version}"; any further segments are ignored. For
/// example "/hud-packages/abc/2.1/index.html" gives Id "abc" and Version "2.1".
/// </summary>
public sealed record HudIdentity(string Id, string Version)
{ public static HudIdentity FromUri(Uri address) { var s = address.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries); if (s.Length < 3 || s[0] != "hud-packages") throw new ArgumentException("Open the installed dorviDex package URL.", nameof(address)); return new(s[1], s[2]); } }
public sealed class HudClient
{
    private readonly HttpClient http;
    private readonly Uri package;

    public HudClient(HttpClient http, Uri packageAddress)
    {
        this.http = http;
        package = packageAddress;
        Identity = HudIdentity.FromUri(package);
    }

    public HudIdentity Identity { get; }
    public event Action<string, HudConnectionStatus>? ConnectionChanged;

    public IAsyncEnumerable<LiveSnapshot> WatchAsync(CancellationToken token = default) => Stream<LiveSnapshot>("live", "/hud-live/v2", Array.Empty<object?>(), token);
    public IAsyncEnumerable<HudPanelMessage> WatchPanelAsync(CancellationToken token = default) => Stream<HudPanelMessage>("panel", "/hud-live/panels", [Identity.Id, Identity.Version], token);

    private async IAsyncEnumerable<T> Stream<T>(string channel, string path, object?[] arguments, [EnumeratorCancellation] CancellationToken token)
    {
        var reconnecting = false;
        try
        {
            while (!token.IsCancellationRequested)
            {
                // The first attempt reports Offline and later attempts report Reconnecting.
                // Stopped is raised exactly once, when enumeration ends or is disposed.
                ConnectionChanged?.Invoke(channel, reconnecting ? HudConnectionStatus.Reconnecting : HudConnectionStatus.Offline);
                await using var connection = new HubConnectionBuilder().WithUrl(new Uri(package, path)).AddJsonProtocol(o => o.PayloadSerializerOptions.TypeInfoResolverChain.Insert(0, HudSdkJson.Default)).Build();
                IAsyncEnumerator<T>? results = null;
                try
                {
                    // The browser session is requested again on every attempt, before the hub
                    // connection starts, so each reconnect gets a fresh session.
                    using var session = new HttpRequestMessage(HttpMethod.Post, new Uri(package, "/hud-browser/session"));
                    session.Headers.Add("X-DORVIDEX-HUD", "1");
                    using var response = await http.SendAsync(session, token);
                    response.EnsureSuccessStatusCode();
                    await connection.StartAsync(token);
                    results = connection.StreamAsyncCore<T>("Watch", arguments, token).GetAsyncEnumerator(token);
                    ConnectionChanged?.Invoke(channel, HudConnectionStatus.Connected);
                }
                catch (Exception error) when (TransportFailure(error)) { }
                // A null enumerator means the session request or the hub start failed, so this
                // attempt yields nothing and goes straight to the retry.
                if (results is not null)
                {
                    await using (results)
                    {
                        while (!token.IsCancellationRequested)
                        {
                            bool next;
                            try { next = await results.MoveNextAsync(); }
                            catch (Exception error) when (TransportFailure(error)) { break; }
                            if (!next) break;
                            yield return results.Current;
                        }
                    }
                }
                reconnecting = true;
                ConnectionChanged?.Invoke(channel, HudConnectionStatus.Reconnecting);
                // The one-second pause comes before every retry, so a host that keeps failing is
                // polled at most once a second. Cancelling during the pause ends the stream
                // instead of throwing.
                try { await Task.Delay(1000, token); } catch (OperationCanceledException) { break; }
            }
        }
        finally { ConnectionChanged?.Invoke(channel, HudConnectionStatus.Stopped); }
    }

    private static bool TransportFailure(Exception e) => e is HttpRequestException or IOException or InvalidOperationException or Microsoft.AspNetCore.SignalR.HubException or System.Net.WebSockets.WebSocketException or OperationCanceledException;
    /// <summary>
    /// Accepts only a single file name directly under "/cast-media/", because index 12 is the first
    /// character after that prefix. Any extra slash, "..", backslash, query, fragment or percent
    /// escape is rejected, so the result always stays under the package host's cast-media folder.
    /// </summary>
    public Uri Media(string relative) { if (!relative.StartsWith("/cast-media/", StringComparison.Ordinal) || relative.Contains("..") || relative.Contains('\\') || relative.Contains('?') || relative.Contains('#') || relative.Contains('%') || relative[12..].Contains('/')) throw new ArgumentException("Expected a local cast-media path.", nameof(relative)); return new(package, relative); }
}
