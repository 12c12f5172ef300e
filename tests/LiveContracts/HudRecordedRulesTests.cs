/*
 * Exercises the recorded-round rules in three ways. It builds a round from two death events to see
 * when a kill counts as a trade, checks a round-history response against the requested match and
 * map, and checks per-player map-analysis ratios against their raw counts. Each case builds the
 * contract objects directly and lets the validation calls decide, with InvalidDataException
 * marking a refused response.
 */
using System.Collections.Immutable;
using System.IO;
using DORVIDEX.Live.Contracts;
using Xunit;

namespace Dorvidex.Tests.LiveContracts;

public class HudRecordedRulesTests
{
    /// <summary>
    /// Shared 64-character segment id put on every event.
    /// </summary>
    static readonly string Segment = new('a', 64);

    /// <summary>
    /// Participant whose id and name are both derived from index, so distinct indexes never
    /// collide.
    /// </summary>
    static KillParticipant Who(int index, TeamSide side) => new(index, "7656119" + index, "p" + index, side);

    /// <summary>
    /// The event id is 64 copies of the sequence digit, so sequences must stay between 0 and 9 to
    /// keep ids distinct and digit-only; every flag is false and no optional fields are set.
    /// </summary>
    static HudCombatEvent Death(int sequence, double time, KillParticipant actor, KillParticipant victim) =>
        new(new string((char)('0' + sequence), 64), Segment, sequence, DateTimeOffset.UnixEpoch, time, RoundPhase.Live,
            HudCombatEventKind.Death, "ak47", actor, victim, null, null, new(false, false, false, false, false, false));

    /// <summary>
    /// A terrorist kills a CT at time 10, then someone on the avenger's side kills that terrorist
    /// delay seconds later. Only a CT avenger at 4.5 s with no gap makes one trade; 5.1 s, a set
    /// gap flag or a terrorist avenger make none.
    /// </summary>
    [Theory]
    [InlineData(4.5, false, TeamSide.CounterTerrorists, 1)]
    [InlineData(5.1, false, TeamSide.CounterTerrorists, 0)]
    [InlineData(1.0, true, TeamSide.CounterTerrorists, 0)]
    [InlineData(1.0, false, TeamSide.Terrorists, 0)]
    public void TradeNeedsRevengeByTheVictimsSideWithinTheWindowAndNoGap(double delay, bool gap, TeamSide avenger, int trades)
    {
        var t = Who(1, TeamSide.Terrorists);
        ImmutableArray<HudCombatEvent> events =
            [Death(1, 10, t, Who(2, TeamSide.CounterTerrorists)), Death(2, 10 + delay, Who(3, avenger), t)];
        // The second argument is the gap flag under test.
        var round = HudCombatRules.Build("hlae", gap, true, events);
        Assert.Equal(trades, round.Trades.Length);
        HudCombatValidation.Round(round);
        // Derived rows must equal a fresh rebuild of the same events.
        Assert.Throws<InvalidDataException>(() => HudCombatValidation.Round(round with { Duels = [] }));
    }

    /// <summary>
    /// Rounds 1 then 3 pass; a repeated or falling round number, a map other than the requested
    /// de_mirage, or an Unavailable status carrying a round are all refused.
    /// </summary>
    [Theory]
    [InlineData(HudRoundHistoryStatus.Available, "de_mirage", new[] { 1, 3 }, true)]
    [InlineData(HudRoundHistoryStatus.Available, "de_mirage", new[] { 1, 1 }, false)]
    [InlineData(HudRoundHistoryStatus.Available, "de_mirage", new[] { 3, 2 }, false)]
    [InlineData(HudRoundHistoryStatus.Available, "de_nuke", new[] { 1 }, false)]
    [InlineData(HudRoundHistoryStatus.Unavailable, "de_mirage", new[] { 1 }, false)]
    public void RoundHistoryAcceptsOnlyIncreasingRoundsOfTheRequestedMatch(HudRoundHistoryStatus status, string map, int[] rounds, bool valid)
    {
        var history = new HudRoundHistory(1, "m1", map, status, status == HudRoundHistoryStatus.Available ? "r1" : null,
            DateTimeOffset.UnixEpoch, [.. rounds.Select(n => new HudRecordedRound(n, HudRecordedRoundStatus.Ended, []))], []);
        // Record.Exception captures the failure so valid and invalid cases share one body.
        var error = Record.Exception(() => HudRoundHistoryValidation.Response(history, "m1", "de_mirage", 30));
        Assert.Equal(valid, error is null);
        Assert.True(valid || error is InvalidDataException);
    }

    /// <summary>
    /// The accepted 40 and 75 agree with 4 of 10 as a percentage and 1500 over 20. A headshot value
    /// of 50 is refused. 75.00000001 still passes while 75.0000001 fails, so the allowed tolerance
    /// lies between those offsets, and covers set to false is refused outright.
    /// </summary>
    [Theory]
    [InlineData(40, 75, true, true)]
    [InlineData(40, 75.00000001, true, true)]
    [InlineData(50, 75, true, false)]
    [InlineData(40, 75.0000001, true, false)]
    [InlineData(40, 75, false, false)]
    public void MapAnalysisRatiosMustMatchTheirCounts(double headshots, double adr, bool covers, bool valid)
    {
        var player = new HudPlayerSideStatistics("76561191", "p", TeamSide.Terrorists, 20, 20, 10, 20, 20, 10, 4, 1500,
            headshots, adr, covers, 0, 0, 0, 0);
        var analysis = new HudMapAnalysis(1, "m1", "de_mirage", HudRoundHistoryStatus.Available, "r1", DateTimeOffset.UnixEpoch,
            HudMapAnalysisProtocol.BuyRuleVersion, [player], [], []);
        var error = Record.Exception(() => HudMapAnalysisValidation.Response(analysis, "m1", "de_mirage", 30));
        Assert.Equal(valid, error is null);
    }
}
