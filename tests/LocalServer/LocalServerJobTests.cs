/*
 * Each test starts its own local server through Server.StartAsync and disposes it with await
 * using, so no game state, library or settings carry from one test to the next. The tests talk to
 * that server over plain HTTP and SignalR, as the game, OBS browser sources and the HUD SDK do.
 * They cover posts the game makes being accepted or refused, that state read back through the
 * state, diagnostics and live routes, its ageing, library matching, and a HUD client being refused
 * a package that is not installed.
 */
using System.Net;
using System.Text.Json;
using System.Threading.Channels;
using DORVIDEX.Hud.Sdk;
using DORVIDEX.Live.Client;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dorvidex.Tests.LocalServer;

/// <summary>The local server's state intake, live state, pages and HUD SDK client, each against a started server.</summary>
public sealed class LocalServerJobTests
{
    [Fact]
    public async Task StartsAnswersHealthAndWritesGsiConfig()
    {
        await using var server = await Server.StartAsync();

        Assert.Equal("DORVIDEX Local ready", await server.Http.GetStringAsync("health"));
        var config = await File.ReadAllTextAsync(Path.Combine(server.Data, "gamestate_integration_dorvidex.cfg"));
        // The written config must point the game at this run's port, so a server started on
        // another port would send the game's posts nowhere.
        Assert.Contains($"\"http://127.0.0.1:{server.Port}/gsi\"", config);
    }

    [Fact]
    public async Task GsiPostIsAcceptedRejectedOrRefusedAsOlder()
    {
        await using var server = await Server.StartAsync();

        // Posts are ordered by the provider timestamp: after 1700000010 is accepted, the later
        // post stamped 1700000000 is older and is refused with 409, not ignored.
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync(Server.Game(timestamp: 1700000010))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("{\"provider\":")).StatusCode);
        // Well-formed JSON is still a bad request when the provider's appid is not 730, the appid
        // the game sends elsewhere in these tests.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("{\"provider\":{\"appid\":570}}")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await server.PostAsync(Server.Game(timestamp: 1700000000))).StatusCode);
    }

    [Fact]
    public async Task StateAndDiagnosticsReturnThePostedGame()
    {
        await using var server = await Server.StartAsync();
        await server.PostAsync(Server.Game(round: 4));

        var game = (await server.StateAsync()).GetProperty("game");
        Assert.Equal("de_dust2", game.GetProperty("map").GetString());
        Assert.Equal(4, game.GetProperty("roundNumber").GetInt32());
        // The CT score of 2 and the T player's health of 73 come from the fixture that Server.Game
        // builds, not from anything this test posts.
        Assert.Equal(2, game.GetProperty("ct").GetProperty("score").GetInt32());
        Assert.Contains(game.GetProperty("players").EnumerateArray(), p => p.GetProperty("steamId").GetString() == Server.TPlayer && p.GetProperty("health").GetInt32() == 73);
        Assert.Contains("de_dust2", await (await server.GetAsync("state/v3")).EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        var blocks = JsonDocument.Parse(await (await server.GetAsync("diagnostics/v2/gsi")).Content.ReadAsStringAsync()).RootElement;
        Assert.Equal(730, blocks.GetProperty("provider").GetProperty("appid").GetInt32());
    }

    [Fact]
    public async Task LiveHubsPushTheUpdateThatFollowsAPost()
    {
        await using var server = await Server.StartAsync();
        await server.PostAsync(Server.Game(round: 3));
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // v2 through the program's own feed client.
        var v2 = Channel.CreateUnbounded<LiveSnapshot>();
        // The feed client is built from the settings stored in the server's data folder, so it
        // reaches the same server. Null snapshots are skipped, and the unbounded channel means the
        // callback never waits on the test.
        var feed = new LiveFeed(LocalSettings.LoadOrCreate(server.Data)).RunAsync((snapshot, _) =>
        {
            if (snapshot is not null) v2.Writer.TryWrite(snapshot);
            return Task.CompletedTask;
        }, stop.Token);
        Assert.Equal(3, (await v2.Reader.ReadAsync(stop.Token)).Game.RoundNumber);

        // v3 read by the contracts' own reducer, as the HUD SDK reads it.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(server.Http.BaseAddress + "live/v3", o => o.AccessTokenProvider = () => Task.FromResult<string?>(server.Token))
            .AddJsonProtocol(o => o.PayloadSerializerOptions.TypeInfoResolverChain.Insert(0, HudSdkJson.Default))
            .Build();
        await hub.StartAsync(stop.Token);
        var v3 = hub.StreamAsync<HudMessageV3>("Watch", stop.Token).GetAsyncEnumerator(stop.Token);
        var state = new HudV3State();
        // The first item on the v3 stream is a full snapshot, and later items are updates that
        // only make sense applied to the same HudV3State in order.
        Assert.True(await v3.MoveNextAsync());
        Assert.Equal(HudMessageKindV3.Snapshot, v3.Current.Kind);
        Assert.Equal(3, state.Apply(v3.Current).Game.RoundNumber);

        // A timestamp newer than the first post's makes this post accepted, and it is what both
        // feeds must then push as round 4.
        await server.PostAsync(Server.Game(round: 4, timestamp: 1700000001));

        Assert.Equal(4, (await v2.Reader.ReadAsync(stop.Token)).Game.RoundNumber);
        Assert.True(await v3.MoveNextAsync());
        Assert.Equal(HudMessageKindV3.Update, v3.Current.Kind);
        Assert.Equal(4, state.Apply(v3.Current).Game.RoundNumber);
        // The feed task is cancelled and awaited before the server is disposed, so it does not
        // outlive the test.
        await v3.DisposeAsync();
        stop.Cancel();
        await feed;
    }

    [Fact]
    public async Task DiagnosticsPageServesLiveViewAndItsAssets()
    {
        await using var server = await Server.StartAsync();

        var page = await server.Http.GetStringAsync("");
        Assert.Contains("<!--Blazor:", page);
        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Contains("Blazor", await server.Http.GetStringAsync("_framework/blazor.web.js"));
        Assert.Contains("export function apply", await server.Http.GetStringAsync("interface-language.js"));
        Assert.Equal("text/css", (await server.Http.GetAsync("local.css")).Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task StateTurnsStaleThenDisconnected()
    {
        // With stale at 1 s and disconnected at 2 s, each stage is reached well inside the roughly
        // 2.5 s that one Reaches call polls.
        await using var server = await Server.StartAsync(null, "--DorvidexLocal:StaleSeconds=1", "--DorvidexLocal:DisconnectedSeconds=2");
        await server.PostAsync(Server.Game());

        async Task<string?> Reaches(string expected)
        {
            string? freshness = null;
            // At most 50 reads, 50 ms apart. The last value read is returned, so a failed
            // assertion shows the freshness actually seen rather than a timeout.
            for (var i = 0; i < 50 && freshness != expected; i++, await Task.Delay(50))
                freshness = (await server.StateAsync()).GetProperty("freshness").GetString();
            return freshness;
        }

        Assert.Equal("live", await Reaches("live"));
        Assert.Equal("stale", await Reaches("stale"));
        Assert.Equal("disconnected", await Reaches("disconnected"));
    }

    [Fact]
    public async Task LibraryTeamsAreRecognisedInThePostedGame()
    {
        // The callback seeds the cast library in the data folder before the server starts, so the
        // server loads the active match "m" when it comes up.
        await using var server = await Server.StartAsync(data =>
        {
            var library = CastLibraryStore.Defaults();
            library.Teams.AddRange([new CastTeam { Id = "a", Name = "Team Alpha", ShortName = "ALP", Logo = "/cast-media/alpha.png" }, new CastTeam { Id = "b", Name = "Team Beta", ShortName = "BET" }]);
            library.Players.AddRange([new CastPlayer { SteamId = Server.CtPlayer, Name = "One", TeamId = "b" }, new CastPlayer { SteamId = Server.TPlayer, Name = "Two", TeamId = "a" }]);
            library.Matches.Add(new CastMatch { Id = "m", Name = "Alpha – Beta", TeamA = "a", TeamB = "b", MapIds = ["default-de_dust2", "default-de_nuke"] });
            library.ActiveMatchId = "m";
            new CastLibraryStore(data).Save(library);
        });
        await server.PostAsync(Server.Game());
        // The next map going live while the first map's result is still live is accepted; the first result stays.
        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync(Server.Game(timestamp: 1700000001).Replace("de_dust2", "de_nuke"))).StatusCode);
        var result = Assert.Single(new CastLibraryStore(server.Data).Load().Matches[0].MapResults!);
        // Team b's player is on CT and team a's on T, so the fixture's CT score of 2 becomes
        // ScoreB and the T score of 1 becomes ScoreA.
        Assert.Equal(("default-de_dust2", MapResultStatus.Live, 1, 2), (result.MapId, result.Status, result.ScoreA, result.ScoreB));

        var match = (await server.StateAsync()).GetProperty("managedMatch");
        Assert.Equal("b", match.GetProperty("ct").GetProperty("teamId").GetString());
        Assert.Equal("a", match.GetProperty("t").GetProperty("teamId").GetString());
        Assert.Equal("Team Alpha", match.GetProperty("teamA").GetProperty("name").GetString());
        Assert.Equal("/cast-media/alpha.png", match.GetProperty("teamA").GetProperty("logo").GetString());
    }

    [Fact]
    public async Task HudClientReportsTheHostsRefusalOfAnUninstalledHud()
    {
        await using var server = await Server.StartAsync();
        // The HUD id and version in this path are not installed, so the host refuses the client's
        // connection.
        var client = new HudClient(server.Http, new Uri(server.Http.BaseAddress!, "hud-packages/missing-hud/1.0.0/"));
        var statuses = new List<HudConnectionStatus>();
        Exception? fault = null;
        client.ConnectionChanged += (_, status) => statuses.Add(status);
        client.ConnectionFailed += (_, error) => fault = error;

        // Draining the stream surfaces the refusal as an exception. The same error is also raised
        // through ConnectionFailed, and the status goes from Connecting straight to Stopped, with
        // no connected state in between.
        await Assert.ThrowsAsync<HudCompatibilityException>(async () => { await foreach (var _ in client.WatchAsync()) { } });
        Assert.IsType<HudCompatibilityException>(fault);
        Assert.Equal([HudConnectionStatus.Connecting, HudConnectionStatus.Stopped], statuses);
    }
}
