/*
 * Runs the HUD tool's development server against a freshly initialised web HUD and watches its v3
 * hub. The server task reports its URL through a callback before the test connects. The first GET
 * fills the cookie container that the WebSocket hub connection then reuses. A dev command posted
 * to /__dev/command must appear as an options message on the same stream, and cancelling the token
 * ends the server, which the test then awaits.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DORVIDEX.Hud.Tool;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Dorvidex.Tests.HudTool;

public sealed class HudDevelopmentTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("hud-dev-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task DevStreamsSyntheticDataThatDevCommandsChange()
    {
        var folder = Path.Combine(root, "score");
        await HudToolApplication.RunAsync(["init", "web", folder, "--id", "score"]);
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var address = new TaskCompletionSource<string>();
        // RunAsync is not awaited here. It keeps serving until stop is cancelled, and the
        // TaskCompletionSource receives the bound address.
        var server = HudDevelopmentServer.RunAsync(new HudDevelopmentSettings(folder), address.SetResult, stop.Token);
        var url = await address.Task.WaitAsync(stop.Token);
        var cookies = new CookieContainer();
        using var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = new Uri(url) };
        (await http.GetAsync("/", stop.Token)).EnsureSuccessStatusCode();
        await using var hub = new HubConnectionBuilder().WithUrl(url + "hud-live/v3", options =>
        {
            options.Cookies = cookies;
            options.Transports = HttpTransportType.WebSockets;
            // Negotiation is skipped, which SignalR allows only when WebSockets is the sole
            // transport.
            options.SkipNegotiation = true;
        }).Build();
        await hub.StartAsync(stop.Token);
        await using var messages = hub.StreamAsync<JsonElement>("WatchHud", "score", "1.0.0", stop.Token).GetAsyncEnumerator(stop.Token);

        Assert.True(await messages.MoveNextAsync());
        Assert.Equal("snapshot", messages.Current.GetProperty("kind").GetString());
        Assert.Contains(messages.Current.GetProperty("game").GetProperty("objects").EnumerateArray(),
            item => item.GetProperty("kind").GetString() == "game" && item.GetProperty("game").GetProperty("map").GetString() == "de_mirage");

        using var command = new HttpRequestMessage(HttpMethod.Post, "/__dev/command")
        {
            Content = JsonContent.Create(new { kind = "options", options = new { tournamentName = "Test Cup" } })
        };
        // The command endpoint expects this header in addition to the cookies.
        command.Headers.Add("X-DORVIDEX-DEV", "1");
        (await http.SendAsync(command, stop.Token)).EnsureSuccessStatusCode();
        // Other message kinds may arrive before the options change, so the stream is read until a
        // message of kind options appears.
        do Assert.True(await messages.MoveNextAsync());
        while (messages.Current.GetProperty("kind").GetString() != "options");
        Assert.Equal("Test Cup", messages.Current.GetProperty("options").GetProperty("tournamentName").GetString());

        stop.Cancel();
        await server;
    }
}
