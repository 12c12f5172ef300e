/*
 * Exercises the local playercam pipeline end to end against a started test server. A game post
 * bumps PlayercamLocalService.ReceiverRevision. A camera source is then supplied, either by a
 * registered browser adapter or by a network source that ffmpeg captures from a looped JPEG
 * stream. The tests wait until the status reports a receiving camera, then read the first
 * WebSocket message of the watch, slot and HUD routes. They check the frame header and the URLs
 * those routes hand out, and the Playercam helpers below share polling, WebSocket reads and
 * fixture bytes with PlayercamRuleTests.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Live.Client;
using DORVIDEX.Local;
using Dorvidex.Tests.LocalServer;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Playercams;

public sealed class PlayercamJobTests
{
    [Fact]
    public async Task BrowserCameraIsListedOpenedAndServedOnTheViewAndSlotRoutes()
    {
        await using var server = await Server.StartAsync(Server.SeedActiveMatch);
        var cameras = server.App.Services.GetRequiredService<PlayercamLocalService>();
        // Captured before the game post so the wait below only passes once that post has produced
        // a new receiver revision.
        var revision = cameras.ReceiverRevision;
        await server.PostAsync(Server.Game());
        await Playercam.Until(() => cameras.ReceiverRevision > revision);

        var camera = Guid.NewGuid();
        await using var receiver = new PlayercamReceiverProcess(server.App.Services.GetRequiredService<LocalSettings>(), Playercam.Receiver(), allowLoopbackFixture: true);
        // The adapter lists one source bound to the CT player that expires in an hour, and it
        // answers every connection request with the same browser-webrtc connection on loopback;
        // both delegates ignore their arguments.
        using var registration = cameras.RegisterAdapter(new BrowserPlayercamSourceAdapter(
            _ => Task.FromResult<IReadOnlyList<PlayercamCasterSource>>([new(camera, Server.CtPlayer, "Kamera", DateTimeOffset.UtcNow.AddHours(1))]),
            (_, _) => Task.FromResult(new PlayercamConnection("browser-webrtc", "ws://127.0.0.1/signal", "ticket", [], DateTimeOffset.UtcNow.AddHours(1))),
            receiver, () => "run"));
        var inputs = server.App.Services.GetRequiredService<LocalCameraSourceService>();
        // Polls for up to about ten seconds until the player's selected source is this camera and
        // some camera reports the receiving state.
        await Playercam.Until(() => inputs.SelectedSourceId(Server.CtPlayer) == camera && cameras.GetStatus().Cameras.Any(value => value.State == "receiving"));

        var grant = cameras.CreateViewerGrant(camera);
        // The grant URL's fragment is cut off because a fragment is never sent to an HTTP server;
        // the page itself must come back as HTML.
        Assert.Equal("text/html", (await server.Http.GetAsync(grant.Url.Split('#')[0])).Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.OK, (await server.Http.GetAsync("playercam-direct/view.mjs")).StatusCode);
        // The watch route takes the camera id in 32-digit N format, and the grant goes in the
        // first text message; after the 36-byte header the payload must equal Playercam.KeyFrame.
        var (frame, _) = await Playercam.ReceiveAsync(server, $"playercams/local/watch/{camera:N}", grant.Grant);
        Assert.Equal("PCF1"u8.ToArray(), frame[..4]);
        Assert.Equal(Playercam.KeyFrame, frame[36..]);

        Assert.Equal(HttpStatusCode.OK, (await server.Http.GetAsync("playercams/slot/1")).StatusCode);
        var (slot, _) = await Playercam.ReceiveAsync(server, "playercams/slot/watch/1");
        // The slot-1 feed is JSON whose url matches the grant URL in full, fragment included.
        Assert.Equal(grant.Url, JsonDocument.Parse(slot).RootElement.GetProperty("url").GetString());

        // A valid grant for one camera does not open another camera's watch: the unknown id is
        // refused with a PolicyViolation close instead of a frame.
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, (await Playercam.ReceiveAsync(server, $"playercams/local/watch/{Guid.NewGuid():N}", grant.Grant)).Status);
        // Slots are numbered 0 to 9, so 10 is not found.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Http.GetAsync("playercams/slot/10")).StatusCode);
    }

    [Fact]
    public async Task NetworkCameraIsAddedListedOpenedAndSendsVp8FramesToItsPlayersSlotAndHud()
    {
        int port;
        // Binding port 0 lets the OS pick a free loopback port; the probe is disposed right away
        // so HttpListener can take that port.
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        using var source = new HttpListener();
        source.Prefixes.Add($"http://127.0.0.1:{port}/cam/");
        source.Start();
        // Serves a single request as an endless JPEG stream, one picture every 40 ms; the catch
        // ends the loop quietly once the listener or connection is closed at teardown.
        _ = Task.Run(async () =>
        {
            var context = await source.GetContextAsync();
            context.Response.ContentType = "image/jpeg";
            try { while (true) { await context.Response.OutputStream.WriteAsync(Playercam.Jpeg); await Task.Delay(40); } }
            catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
        });
        // Looks for an ffmpeg executable in each PATH directory; First throws when none is found,
        // so this test needs ffmpeg installed.
        var ffmpeg = Environment.GetEnvironmentVariable("PATH")!.Split(Path.PathSeparator).Select(dir => Path.Combine(dir, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg")).First(File.Exists);
        await using var server = await Server.StartWithNetworkCameraAsync(new NetworkCameraCapture(Playercam.Receiver("NetworkCameraReceiver"), ffmpeg));
        var cameras = server.App.Services.GetRequiredService<PlayercamLocalService>();
        var revision = cameras.ReceiverRevision;
        await server.PostAsync(Server.Game());
        await Playercam.Until(() => cameras.ReceiverRevision > revision);

        var inputs = server.App.Services.GetRequiredService<LocalCameraSourceService>();
        var added = await inputs.AddNetworkSourceAsync(inputs.GetSettingsContext(), "Netzkamera", $"rtsp://127.0.0.1:{port}/cam/", "", "");
        Assert.Contains(added, inputs.NetworkSources);
        // Binds the new source to the CT player in match m, so the later slot and HUD checks can
        // look for its id.
        await inputs.SetSelectionAsync(server.Data, "m", Server.CtPlayer, new("network", added.Id, added.Name));
        await Playercam.Until(() => cameras.GetStatus().Cameras.Any(value => value.State == "receiving"));

        // The watch route is addressed by the source's Id while the grant is made from its
        // SourceId.
        var (frame, _) = await Playercam.ReceiveAsync(server, $"playercams/local/watch/{added.Id}", cameras.CreateViewerGrant(added.SourceId).Grant);
        Assert.Equal("PCF1"u8.ToArray(), frame[..4]);
        // The payload starts at byte 36, and a VP8 keyframe has the start code 9D 01 2A right
        // after its three-byte frame tag, so bytes 39 to 41 show the first frame is an encoded VP8
        // keyframe and not raw JPEG.
        Assert.Equal([0x9d, 0x01, 0x2a], frame[39..42]);
        var (slot, _) = await Playercam.ReceiveAsync(server, "playercams/slot/watch/1");
        // Only the prefix is compared, since the slot URL may carry more after the id.
        Assert.StartsWith($"/playercams/local/view/{added.Id}", JsonDocument.Parse(slot).RootElement.GetProperty("url").GetString());
        // The HUD options route is read with the session cookie, whose name includes the server
        // port and whose value is the HudBrowserSession secret.
        var hud = new HttpRequestMessage(HttpMethod.Get, "hud-browser/options") { Headers = { { "Cookie", $"dorvidex-hud-browser-{server.Port}={server.App.Services.GetRequiredService<HudBrowserSession>().Secret}" } } };
        var options = JsonDocument.Parse(await (await server.Http.SendAsync(hud)).Content.ReadAsStringAsync()).RootElement;
        // The player's camera entry in the HUD options must point at the same local view route as
        // the slot.
        Assert.StartsWith($"/playercams/local/view/{added.Id}", options.GetProperty("players").GetProperty(Server.CtPlayer).GetProperty("camera").GetString());
    }
}

internal static class Playercam
{
    /// <summary>A VP8 keyframe header of a 16×16 picture.</summary>
    public static readonly byte[] KeyFrame = [0, 0, 0, 0x9d, 0x01, 0x2a, 16, 0, 16, 0];

    /// <summary>A gray 16×16 JPEG, the network camera's picture.</summary>
    public static readonly byte[] Jpeg = Convert.FromBase64String("/9j/4AAQSkZJRgABAgAAAQABAAD/2wBDAAg+Pkk+SVVVVVVVVWRdZGhoaGRkZGRoaGhwcHCDg4NwcHBoaHBwfHyDg4+Tj4eHg4eTk5ubm7q6srLZ2eD/////xABKAAEAAAAAAAAAAAAAAAAAAAAAAQEAAAAAAAAAAAAAAAAAAAAAEAEAAAAAAAAAAAAAAAAAAAAAEQEAAAAAAAAAAAAAAAAAAAAA/8AAEQgAEAAQAwEiAAIRAAMRAP/aAAwDAQACEQMRAD8AAA//2Q==");

    /// <summary>A receiver's stand-in (stubs/PlayercamReceiver or stubs/NetworkCameraReceiver), built beside the tests.</summary>
    public static string Receiver(string name = "PlayercamReceiver") => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);

    public static async Task Until(Func<bool> condition)
    {
        // Checks up to 200 times with 50 ms pauses, about ten seconds in all, then asserts once
        // more so a condition that never holds fails the test.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>Opens a WebSocket route, sends the grant if given and returns the first message or the close status.</summary>
    public static async Task<(byte[] Data, WebSocketCloseStatus? Status)> ReceiveAsync(Server server, string path, string? grant = null)
    {
        using var socket = new ClientWebSocket();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // One ten-second token bounds connect, send and receive together, so a route that never
        // answers fails with a cancellation.
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/{path}"), timeout.Token);
        // The grant is sent as a JSON object with a single grant property in one text message.
        if (grant is not null) await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { grant }), WebSocketMessageType.Text, true, timeout.Token);
        var buffer = new byte[4096];
        // Only one receive is made, so a message larger than 4096 bytes, or one split into
        // fragments, yields just its first part; a server close returns zero bytes together with
        // its status.
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return (buffer[..result.Count], result.CloseStatus);
    }
}
