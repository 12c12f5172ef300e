/*
 * Tests how round numbers come from the game-state source counter: FromSource is called directly,
 * and Normalize is called through Incoming, which pairs a GameState built by State with a counter.
 * Normalize reads only the wrapped game and the counter, so the other GsiState fields are fixed
 * values.
 */
using System;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using Xunit;

namespace Dorvidex.Maui.Tests;

public sealed class GsiRoundNumberTests
{
    private static GameState State(int? round, MatchPhase? phase, RoundPhase? roundPhase = null) =>
        new(Phase: phase, RoundPhase: roundPhase, RoundNumber: round, Provider: new ProviderInfo("test", 1, 1));

    /// <summary>
    /// Only Game and SourceRoundIndex affect Normalize; the remaining fields just satisfy the
    /// constructor.
    /// </summary>
    private static GsiState Incoming(GameState game, int? sourceRound) => new(
        Game: game, RawJson: "{}", WasAccepted: true, SourceRoundIndex: sourceRound,
        RelayVerified: null, ClientSteamId: null, ServerSteamId: null, ErrorMessage: null,
        ReceivedAtUtc: new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));

    [Fact]
    public void LegacyHasNoCounter()
    {
        // Counter 0 on a Live frame takes the default branch, 0 + 1 = 1; the warmup previous state
        // is never compared because the frame is not a round end.
        var normalized = GsiRoundNumber.Normalize(
            Incoming(State(0, MatchPhase.Live), 0),
            State(null, MatchPhase.Warmup),
            null);

        Assert.Equal(1, normalized.RoundNumber);
    }

    [Fact]
    public void ZeroBasedCounterIsRestoredToOneBasedLiveRound()
    {
        Assert.Equal(1, GsiRoundNumber.FromSource(0, MatchPhase.Live, null));
        Assert.Equal(7, GsiRoundNumber.FromSource(6, MatchPhase.Live, null));
        Assert.Equal(7, GsiRoundNumber.FromSource(6, null, RoundPhase.Live));
    }

    [Fact]
    public void FullTimeKeepsCompletedRoundNumber()
    {
        // FullTime is neither GameOver nor RoundPhase.Over, so both calls take the default branch:
        // 11 + 1 = 12.
        Assert.Equal(12, GsiRoundNumber.FromSource(11, MatchPhase.FullTime, null));
        Assert.Equal(12, GsiRoundNumber.FromSource(11, null, RoundPhase.FullTime));
    }

    [Fact]
    public void HalftimeTransitionDoesNotAdvance()
    {
        var previous = State(1, MatchPhase.Live, RoundPhase.Live);
        var halftime = State(1, MatchPhase.Halftime, RoundPhase.HalfTime) with
        {
            Map = previous.Map,
            Provider = previous.Provider
        };
        // Halftime is not a round-end phase, so the keep-previous rule is skipped and counter 0
        // gives 1.
        var normalized = GsiRoundNumber.Normalize(Incoming(halftime, 0), previous, 0);

        Assert.Equal(1, normalized.RoundNumber);
    }

    [Fact]
    public void HalftimeFirstRoundBeforeCounterWaitsForCounter()
    {
        var halftime = State(0, MatchPhase.Halftime, RoundPhase.HalfTime);
        // A null counter makes Normalize return the incoming game unchanged.
        var beforeCounter = GsiRoundNumber.Normalize(Incoming(halftime, null), null, null);
        // Counter 14 on a halftime frame takes the default branch, giving 15.
        var afterCounter = GsiRoundNumber.Normalize(Incoming(halftime, 14), null, null);

        Assert.Null(beforeCounter.RoundNumber);
        Assert.Equal(15, afterCounter.RoundNumber);
    }
}
