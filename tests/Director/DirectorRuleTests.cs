/*
 * Tests director rules without the cloud director. RadarDeathPositions decides where a fallen
 * player is drawn. HudDirector.SpectateCommand builds the spectate command line. An operator
 * switch through RalroliaController must reach the connected HLAE script only for players of the
 * posted game.
 */
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using Dorvidex.Tests.LocalServer;
using Microsoft.Extensions.DependencyInjection;
using Ralrolia.Hud;

namespace Dorvidex.Tests.Director;

public sealed class DirectorRuleTests
{
    private const string Player = "76561198000000004";

    /// <summary>
    /// Builds a one-player de_inferno state; the game position x and the radar position radarX
    /// differ, so each test can tell which source was kept.
    /// </summary>
    private static GameState Game(int round, int health, double x, double radarX, DateTimeOffset radarAt) =>
        new("de_inferno", MatchPhase.Live, round, RoundPhase.Live, new("CT", 0), new("T", 0), new(null, null, null, null, null),
            [new PlayerState(Player, "P4", TeamSide.Terrorists, null, health) { Position = new(x, 0, 0) }])
        { Radar = new(Guid.Empty, 1, 1, 10, radarAt, [new(Player, 1, new(radarX, 0, 0), new(1, 0, 0), health)]) };

    // Alive at GSI x=1 and radar x=10, then dead at GSI x=3 and radar x=30: the radar keeps the
    // player where they last stood alive; a stale radar leaves the game's own position, and a new
    // round forgets the earlier pose.
    [Theory]
    [InlineData(0, 3, 10)]
    [InlineData(1000, 3, 1)]
    [InlineData(0, 4, 30)]
    public void FallenPlayersArePinnedWhereTheyLastStoodAlive(int radarAgeMs, int deathRound, double pinnedX)
    {
        var deaths = new RadarDeathPositions();
        var now = DateTimeOffset.UtcNow;
        deaths.Apply(Game(3, 100, 1, 10, now.AddMilliseconds(-radarAgeMs)), Guid.Empty, now);
        // The second Apply reports the same player dead, with health 0, in deathRound.
        var game = deaths.Apply(Game(deathRound, 0, 3, 30, now.AddMilliseconds(-radarAgeMs)), Guid.Empty, now);
        Assert.Equal(pinnedX, game.Players[0].Position!.X);
        var marker = Assert.Single(game.Radar!.Players);
        // The radar marker is changed as well: it carries health 0 and the same pinned x.
        Assert.Equal((0, pinnedX), (marker.Health, marker.Position.X));
    }

    /// <summary>
    /// A plain name and a name holding a quote and a backslash are quoted and escaped; a name with
    /// a semicolon or a blank name falls back to the SteamID.
    /// </summary>
    [Theory]
    [InlineData("P4", "spec_mode 6;spec_player \"P4\"")]
    [InlineData("a\"b\\c", "spec_mode 6;spec_player \"a\\\"b\\\\c\"")]
    [InlineData("x;quit", "spec_mode 6;spec_player \"" + Player + "\"")]
    [InlineData(" ", "spec_mode 6;spec_player \"" + Player + "\"")]
    public void SpectateCommandQuotesTheNameOrFallsBackToTheId(string name, string command) =>
        Assert.Equal(command, HudDirector.SpectateCommand(name, Player));

    // An operator switch goes to HLAE only for a 17-digit SteamID of a player in the live game.
    [Theory]
    [InlineData(Player, true)]
    [InlineData("76561198000000099", false)]
    [InlineData("7656119800000000", false)]
    public async Task OperatorSwitchesOnlyToPlayersOfTheLiveGame(string steamId, bool switched)
    {
        await using var server = await Server.StartAsync();
        var camera = server.App.Services.GetRequiredService<HlaeCameraControl>();
        await using var hlae = HlaeScript.Connect(HlaeSetup.WriteScript(server.Data, server.Port, camera.Secret));
        await hlae.NextAsync(m => m.GetProperty("type").GetString() == "outline");
        await server.PostGameAsync(1700000001);
        var director = server.App.Services.GetRequiredService<RalroliaController>();
        // A 17-digit id goes through ObservePlayerAsync, which returns whether it switched; a
        // 16-digit id throws ArgumentException, and since the returned exception is not null it
        // counts as not observed.
        var observed = steamId.Length == 17 ? await director.ObservePlayerAsync(steamId)
            : await Assert.ThrowsAsync<ArgumentException>(() => director.ObservePlayerAsync(steamId)) is null;
        Assert.Equal(switched, observed);
        // Only a real switch is followed by an observe message for that SteamID.
        if (switched) Assert.Equal(steamId, (await hlae.NextAsync(m => m.GetProperty("type").GetString() == "observe")).GetProperty("steamId").GetString());
    }
}
