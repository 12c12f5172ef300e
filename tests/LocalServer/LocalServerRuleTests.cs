using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;

namespace Dorvidex.Tests.LocalServer;

/// <summary>The rules the local server jobs rest on: GSI parsing, round numbers, the request gate and freshness.</summary>
public sealed class LocalServerRuleTests
{
    private static GsiState Parse(string json) => GsiParser.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void ParserReadsSidesPlayersAndTheZeroBasedRound()
    {
        var state = Parse(Server.Game(round: 7, timestamp: 1700000123));

        Assert.Equal(1700000123, state.SourceTimestamp);
        Assert.Equal(6, state.SourceRoundIndex);
        Assert.Equal(7, state.Game.RoundNumber);
        Assert.Equal(MapKind.Dust2, state.Game.MapKind);
        var t = Assert.Single(state.Game.Players, p => p.Side == TeamSide.Terrorists);
        Assert.Equal<(string?, int?, int?)>((Server.TPlayer, 73, 6), (t.SteamId, t.Health, t.ObserverSlot));
        Assert.Contains(GsiSection.AllPlayers, state.Game.AvailableSections);
    }

    [Theory]
    [InlineData("""{"provider":{"appid":570}}""")]
    [InlineData("""[]""")]
    [InlineData("""{"provider":{"appid":730},"map":{"round":-1}}""")]
    [InlineData("""{"provider":{"appid":730},"map":{"name":7}}""")]
    [InlineData("""{"provider":{"appid":730},"allplayers":{"1":{"position":"1, 2"}}}""")]
    [InlineData("""{"provider":{"appid":730},"allplayers":[]}""")]
    public void ParserRejectsPayloadsThatAreNotValidCs2State(string json) =>
        Assert.Throws<FormatException>(() => Parse(json));

    [Theory]
    [InlineData(null, MatchPhase.Live, null)]
    [InlineData(0, MatchPhase.Live, 1)]
    [InlineData(6, MatchPhase.Live, 7)]
    [InlineData(14, MatchPhase.Intermission, 15)]
    [InlineData(11, MatchPhase.GameOver, 11)]
    [InlineData(0, MatchPhase.GameOver, 1)]
    public void SourceRoundCounterBecomesTheShownRound(int? source, MatchPhase phase, int? shown) =>
        Assert.Equal(shown, GsiRoundNumber.FromSource(source, phase, null));

    [Fact]
    public void GameOverRightAfterTheLiveRoundKeepsItsNumber()
    {
        var live = Parse(Server.Game(round: 12));
        var over = Parse(Server.Game(round: 12).Replace("\"phase\": \"live\", \"round\"", "\"phase\": \"gameover\", \"round\""));

        Assert.Equal(12, GsiRoundNumber.Normalize(over, live.Game, 11).RoundNumber);
        Assert.Equal(11, GsiRoundNumber.Normalize(over, live.Game, 10).RoundNumber);
        Assert.Throws<FormatException>(() => GsiRoundNumber.FromSource(-1, MatchPhase.Live, null));
    }

    [Theory]
    [InlineData("evil.example", null, true, HttpStatusCode.Forbidden)]
    [InlineData(null, "http://evil.example", true, HttpStatusCode.Forbidden)]
    [InlineData(null, "same", true, HttpStatusCode.OK)]
    [InlineData(null, null, false, HttpStatusCode.Unauthorized)]
    [InlineData(null, null, true, HttpStatusCode.OK)]
    public async Task GateChecksHostOriginAndToken(string? host, string? origin, bool token, HttpStatusCode expected)
    {
        await using var server = await Server.StartAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, "state/v2");
        if (host is not null) request.Headers.Host = host;
        if (origin is not null) request.Headers.Add("Origin", origin == "same" ? $"http://127.0.0.1:{server.Port}" : origin);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token ? server.Token : new string('0', 64));

        Assert.Equal(expected, (await server.Http.SendAsync(request)).StatusCode);
    }

    [Theory]
    [InlineData(0.5, DataFreshness.Live)]
    [InlineData(5, DataFreshness.Stale)]
    [InlineData(14.9, DataFreshness.Stale)]
    [InlineData(15, DataFreshness.Disconnected)]
    public void FreshnessFollowsTheAgeOfTheLastReport(double seconds, DataFreshness expected)
    {
        var clock = new Clock();
        var store = new LiveStateStore(clock, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15));
        Assert.True(store.Accept(Parse(Server.Game())));

        clock.Now += TimeSpan.FromSeconds(seconds);
        store.RefreshFreshness();

        Assert.Equal(expected, store.Current.Freshness);
    }

    [Theory]
    [InlineData(0, 45)]
    [InlineData(15, 15)]
    public void ServerRefusesFreshnessThresholdsThatCannotOrderStaleBeforeDisconnected(int stale, int disconnected) =>
        Assert.Throws<InvalidOperationException>(() => LocalHost.Create([
            $"--DorvidexLocal:DataDirectory={Directory.CreateTempSubdirectory("dorvidex-local-").FullName}",
            $"--DorvidexLocal:StaleSeconds={stale}", $"--DorvidexLocal:DisconnectedSeconds={disconnected}"]));

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
