/*
 * Drives the Discord casting presence end to end and checks the text it builds. The first test
 * seeds a library with two teams and an active match, starts the local host on a free port and
 * posts one game-state payload to /gsi. DiscordCastingPresence then polls LiveStateStore.Current
 * and pushes each activity to the DiscordIpcStub, whose callback queues it on a channel the test
 * reads in order. Stopping the host flips the service-status delegate, and the next activity sent
 * is null. The theory builds snapshots directly and checks the state line and large image that
 * DiscordCastingActivity.Create picks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using DiscordStub;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Discord;

public sealed class DiscordPresenceTests
{
    [Fact]
    public async Task PostedMatchShowsInDiscordAndClearsWhenServiceStops()
    {
        // The temp folder holds both the socket directory and the data directory. The environment
        // variable is process-wide and is set before the presence is constructed.
        var folder = Directory.CreateTempSubdirectory().FullName;
        // The setting that points the client at the stand-in's socket.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
        // Unbounded, so TryWrite in the callback never fails. Activities, including a null, are
        // read back in the order they were sent.
        var sent = Channel.CreateUnbounded<JsonNode?>();
        await using var discord = new DiscordIpcStub(folder, activity => sent.Writer.TryWrite(activity));
        var data = Path.Combine(folder, "data");
        var library = new CastLibraryStore(data);
        var alpha = new CastTeam { Name = "Alpha", ShortName = "ALP" };
        var beta = new CastTeam { Name = "Beta", ShortName = "BET" };
        // The one picked map is also the map named in the posted game state below, which the
        // expected state line shows as Mirage.
        var match = new CastMatch { Name = "Finale", TeamA = alpha.Id, TeamB = beta.Id, BestOf = 3, MapIds = ["default-de_mirage"], Vetos = [new() { Type = MapDecisionKind.Pick, TeamId = alpha.Id, MapId = "default-de_mirage" }] };
        var seed = library.Load();
        seed.Teams.AddRange([alpha, beta]);
        seed.Matches.Add(match);
        seed.ActiveMatchId = match.Id;
        // Saved before the host is created, because the host is built from this library and data
        // directory.
        library.Save(seed);
        var port = FreePort();
        await using var app = LocalHost.Create(["--DorvidexLocal:DataDirectory=" + data, "--DorvidexLocal:Port=" + port], library);
        await app.StartAsync();
        var state = app.Services.GetRequiredService<LiveStateStore>();
        var launchedAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        using var http = new HttpClient();
        // A minimal live payload: map de_mirage, round 3, score 2 to 1, live phase.
        var gsi = """{"provider":{"name":"Counter-Strike 2","appid":730,"version":14000,"steamid":"76561198000000001","timestamp":1700000000},"map":{"name":"de_mirage","phase":"live","round":3,"team_ct":{"score":2},"team_t":{"score":1}},"round":{"phase":"live"}}""";
        (await http.PostAsync($"http://127.0.0.1:{port}/gsi", new StringContent(gsi, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();

        // Polls every 50 ms. The status delegate turns false once the host begins stopping, which
        // is how StopAsync below becomes a cleared presence.
        await using var presence = new DiscordCastingPresence(() => state.Current, pollInterval: TimeSpan.FromMilliseconds(50),
            serviceStatus: () => !app.Lifetime.ApplicationStopping.IsCancellationRequested);
        await presence.TrackAsync(() => true, launchedAt, null);
        // One 20-second budget covers both channel reads, so a missing activity fails the test
        // instead of hanging it.
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var shown = await sent.Reader.ReadAsync(wait.Token);
        Assert.Equal("Casting Counter-Strike 2", (string?)shown!["details"]);
        Assert.Equal("Alpha vs. Beta · Mirage", (string?)shown["state"]);

        await app.StopAsync();
        // After the stop, the next item read must be null.
        Assert.Null(await sent.Reader.ReadAsync(wait.Token));
    }

    /// <summary>
    /// Rows: with both teams named the line is "A vs. B · Map"; an empty team A falls back to the
    /// match name Finale; stale data drops the map and uses the dorvidex_casting image; an
    /// over-long team name is shortened and shown without the opponent, with the map still
    /// appended.
    /// </summary>
    [Theory]
    [InlineData("Alpha", "Beta", DataFreshness.Live, "Alpha vs. Beta · Mirage", "map_v2_de_mirage")]
    [InlineData("", "Beta", DataFreshness.Live, "Finale · Mirage", "map_v2_de_mirage")]
    [InlineData("Alpha", "Beta", DataFreshness.Stale, "Alpha vs. Beta", "dorvidex_casting")]
    [InlineData("Ä123456789012345678901234567890123456789012345678901234567890123456789012345678901234567890", "Beta", DataFreshness.Live, "Ä12345678901234567890123456789012345678901234567890123456789012345678901234567890123456 · Mirage", "map_v2_de_mirage")]
    public void PresenceTextNamesTeamsAndFreshMap(string teamA, string teamB, DataFreshness freshness, string state, string image)
    {
        // One resolution serves both sides, because only the team names and the freshness vary
        // between rows.
        var side = new TeamSideResolution(TeamSide.CounterTerrorists, TeamRecognitionStatus.Unknown, null, 0, 0);
        // The nulls and the empty list leave every other game detail empty, so only ManagedMatch
        // and the map name feed the text.
        var snapshot = new LiveSnapshot(3, Guid.NewGuid(), 1, DateTimeOffset.UtcNow, freshness, new GameState("de_mirage", null, null, null, null!, null!, null!, []))
        {
            ManagedMatch = new("m", "Finale", 3, new("a", teamA, "", "", 0), new("b", teamB, "", "", 0), side, side) { Maps = [new ManagedMatchMap("x", "Mirage", "de_mirage", 1)] }
        };
        // UnixEpoch as the start time keeps the result independent of the clock.
        var activity = DiscordCastingActivity.Create(snapshot, DateTimeOffset.UnixEpoch);
        Assert.Equal(state, activity.State);
        Assert.Equal(image, activity.LargeImage);
    }

    /// <summary>
    /// Binds a loopback listener to port 0 so the OS assigns a free port, reads that port, and
    /// releases it when the listener is disposed.
    /// </summary>
    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}
