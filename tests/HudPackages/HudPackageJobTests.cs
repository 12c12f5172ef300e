/*
 * End-to-end HUD package tests. Each test starts a Server, installs an archive into its
 * HudPackageStore, and then checks the HTTP routes, SignalR hubs or Socket.IO endpoint that serve
 * it. Browser-style requests first open a HUD session with the three X-DORVIDEX-HUD headers, and
 * hub connections carry a session cookie built from HudBrowserSession.Secret. Game state is posted
 * to the server before the live feeds are read.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Dorvidex.Tests.LocalServer;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.HudPackages;

/// <summary>HUD package install, serving, views, panels and LHM HUDs, each against a started server.</summary>
public sealed class HudPackageJobTests
{
    /// <summary>
    /// Opens a session for one package version. The server answers 204 and sets a cookie with the
    /// dorvidex-hud-browser- prefix.
    /// </summary>
    static HttpRequestMessage Session(string id, string version) => new(HttpMethod.Post, "hud-browser/session")
    { Headers = { { "X-DORVIDEX-HUD", "1" }, { "X-DORVIDEX-HUD-Id", id }, { "X-DORVIDEX-HUD-Version", version } } };

    /// <summary>
    /// Passes only if the named browser script is served successfully as text/javascript.
    /// </summary>
    static async Task Script(Server server, string name) => Assert.Equal("text/javascript",
        (await server.Http.GetAsync("hud-browser/" + name)).EnsureSuccessStatusCode().Content.Headers.ContentType!.MediaType);

    /// <summary>
    /// The cookie name ends with the server's port and its value is the session secret, scoped to
    /// path / on 127.0.0.1. This way hub connections present the same cookie a HUD browser would
    /// hold.
    /// </summary>
    static HubConnection Hub(Server server, string path) => new HubConnectionBuilder()
        .WithUrl(server.Http.BaseAddress + path, o => o.Cookies.Add(new Cookie("dorvidex-hud-browser-" + server.Port,
            server.App.Services.GetRequiredService<HudBrowserSession>().Secret, "/", "127.0.0.1")))
        .Build();

    [Fact]
    public async Task PackageIsInstalledServedOpenedAndDeleted()
    {
        await using var server = await Server.StartAsync();
        var store = server.App.Services.GetRequiredService<HudPackageStore>();

        // An archive without a manifest is refused with the missing hud.json message.
        Assert.Equal("hud.json fehlt.", Assert.Throws<InvalidDataException>(() => store.Install(Archives.Native(server.Data, null))).Message);
        store.Install(Archives.Native(server.Data, Archives.Manifest()));
        Assert.Equal("score", Assert.Single(store.List()).Manifest.Id);
        // Resolve maps a package-relative path to the installed file on disk.
        Assert.True(File.Exists(store.Resolve("score", "1.0.0", "app.js")));

        var session = await server.Http.SendAsync(Session("score", "1.0.0"));
        Assert.Equal(HttpStatusCode.NoContent, session.StatusCode);
        // There must be exactly one Set-Cookie header, and it must carry the session prefix.
        Assert.StartsWith("dorvidex-hud-browser-", Assert.Single(session.Headers.GetValues("Set-Cookie")));
        Assert.Contains("serverTime", await server.Http.GetStringAsync("hud-browser/clock"));
        Assert.Equal(JsonValueKind.Object, JsonDocument.Parse(await server.Http.GetStringAsync("hud-browser/options")).RootElement.ValueKind);
        foreach (var script in new[] { "package-use.js", "clock-bootstrap.js", "clock-lifecycle.js" }) await Script(server, script);

        // The package's index document is served with a reference to package-use.js in it.
        var document = await server.Http.GetStringAsync("hud-packages/score/1.0.0/");
        Assert.Contains("Score HUD", document);
        Assert.Contains("/hud-browser/package-use.js", document);
        Assert.Equal("export const score = 1;", await server.Http.GetStringAsync("hud-packages/score/1.0.0/app.js"));
        // huds/score/ is a host page that embeds the package in an iframe.
        Assert.Contains("<iframe src=\"/hud-packages/score/1.0.0/\"", await server.Http.GetStringAsync("huds/score/"));
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 1, 2];
        var image = server.App.Services.GetRequiredService<CastLibraryStore>().ImportImage(png);
        // ImportImage returns a root-relative URL; trimming the leading slash makes it resolve
        // against the client's base address.
        Assert.Equal(png, await server.Http.GetByteArrayAsync(image.TrimStart('/')));

        // Delete takes the versions to remove and reports true. Afterwards the package's files
        // return 404.
        Assert.True(store.Delete("score", ["1.0.0"]));
        Assert.Empty(store.List());
        Assert.Equal(HttpStatusCode.NotFound, (await server.Http.GetAsync("hud-packages/score/1.0.0/app.js")).StatusCode);
    }

    [Fact]
    public async Task ViewsPanelsAndTheV2FeedReachAnInstalledHud()
    {
        await using var server = await Server.StartAsync();
        var services = server.App.Services;
        services.GetRequiredService<HudPackageStore>().Install(Archives.Native(server.Data, Archives.Manifest()));
        await server.Http.SendAsync(Session("score", "1.0.0"));

        foreach (var script in new[] { "view.js", "manager-bridge.js", "signalr.js", "streamdeck-view.js" }) await Script(server, script);
        // SetConfirmed stores views/stats as the route both view endpoints must return.
        services.GetRequiredService<HudViewStore>().SetConfirmed("score", "1.0.0", "views/stats");
        foreach (var view in new[] { "view", "streamdeck-view" })
            Assert.Equal("views/stats", JsonDocument.Parse(await server.Http.GetStringAsync($"hud-browser/{view}/score/1.0.0")).RootElement.GetProperty("route").GetString());

        // One 30 s token bounds hub start-up and every stream read below, so a missing message
        // fails the test instead of hanging it.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var hub = Hub(server, "hud-live/panels");
        await hub.StartAsync(stop.Token);
        // Watch streams the panel state of score 1.0.0. The first message is the stored state,
        // whose main title is still empty.
        var panel = hub.StreamAsync<HudPanelMessage>("Watch", "score", "1.0.0", stop.Token).GetAsyncEnumerator(stop.Token);
        Assert.True(await panel.MoveNextAsync());
        Assert.Equal("", panel.Current.State!.Text("main", "title"));
        var panels = services.GetRequiredService<HudPanelStore>();
        var state = panels.Load("score", "1.0.0");
        state.Values["main"]["title"] = JsonSerializer.SerializeToElement("Final");
        // Saving through HudPanelStore must push a second message with the new title to the open
        // stream.
        panels.Save("score", "1.0.0", state);
        Assert.True(await panel.MoveNextAsync());
        Assert.Equal("Final", panel.Current.State!.Text("main", "title"));

        // The game is posted before the v2 feed connects, so the feed's first snapshot already
        // carries round 5.
        await server.PostAsync(Server.Game(round: 5));
        await using var feed = Hub(server, "hud-live/v2");
        await feed.StartAsync(stop.Token);
        var snapshot = feed.StreamAsync<JsonElement>("Watch", stop.Token).GetAsyncEnumerator(stop.Token);
        Assert.True(await snapshot.MoveNextAsync());
        Assert.Equal(5, snapshot.Current.GetProperty("game").GetProperty("roundNumber").GetInt32());
    }

    [Fact]
    public async Task LhmHudIsServedAndAnsweredWithThePostedGame()
    {
        await using var server = await Server.StartAsync();
        // An LHM archive installs with runtime lhm and is served under
        // compat/huds/<id>/<version>/.
        var hud = server.App.Services.GetRequiredService<HudPackageStore>().Install(Archives.Lhm(server.Data));
        Assert.Equal(("lhm-arena", "lhm"), (hud.Manifest.Id, hud.Manifest.Runtime));
        const string root = "compat/huds/lhm-arena/2.1.0/";

        Assert.Contains("Arena HUD", await server.Http.GetStringAsync(root));
        Assert.Equal("console.log('arena');", await server.Http.GetStringAsync(root + "app.js"));
        await Script(server, "lhm-clock.js");
        // Without a Referer under the HUD's root, api/teams answers 401; with one, it answers the
        // empty list "[]".
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("api/teams")).StatusCode);
        server.Http.DefaultRequestHeaders.Referrer = new Uri(server.Http.BaseAddress + root);
        Assert.Equal("[]", await server.Http.GetStringAsync("api/teams"));

        // string.Replace changes every occurrence, so each CT player gets the first position and
        // forward, and each T player the second plus a holstered C4, and phase_countdowns follows
        // the round phase. The fragments must match Server.Game's text exactly, or nothing is
        // added and the C4 assertion fails.
        await server.PostAsync(Server.Game().Replace("\"round\": {\"phase\": \"live\"},", "\"round\": {\"phase\": \"live\"}, \"phase_countdowns\": {\"phase\": \"live\", \"phase_ends_in\": \"90.0\"},")
            .Replace("\"team\": \"CT\",", "\"team\": \"CT\", \"position\": \"1, 2, 3\", \"forward\": \"0, 1, 0\",")
            .Replace("\"team\": \"T\",", "\"team\": \"T\", \"position\": \"4, 5, 6\", \"forward\": \"1, 0, 0\", \"weapons\": {\"weapon_0\": {\"name\": \"weapon_c4\", \"type\": \"C4\", \"state\": \"holstered\"}},"));
        // In Engine.IO v4 polling the open packet is "0" followed by JSON, so open[1..] drops the
        // type digit to read the sid that every later poll uses.
        var open = await server.Http.GetStringAsync("socket.io/?EIO=4&transport=polling");
        var poll = "socket.io/?EIO=4&transport=polling&sid=" + JsonDocument.Parse(open[1..]).RootElement.GetProperty("sid").GetString();
        Task Send(string packet) => server.Http.PostAsync(poll, new StringContent(packet, Encoding.UTF8, "text/plain"));
        // "40" is the Socket.IO connect packet for the default namespace, after which
        // readyToRegister is expected.
        await Send("40");
        Assert.Contains("readyToRegister", await server.Http.GetStringAsync(poll));
        // "42" is an event packet; register names the HUD as lhm-arena/2.1.0 for cs2.
        await Send("""42["register","lhm-arena/2.1.0",false,"cs2",""]""");
        // Polls are appended until an update event shows up, since earlier polls may return other
        // events first.
        var events = "";
        while (!events.Contains("\"update\"")) events += await server.Http.GetStringAsync(poll);
        // The update must carry the posted map, a player's health and the C4 type added above.
        Assert.Contains("\"de_dust2\"", events);
        Assert.Contains("\"health\":73", events);
        Assert.Contains("\"type\":\"C4\"", events);
    }
}
