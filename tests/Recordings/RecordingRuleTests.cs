/*
 * Builds recording details by hand and feeds them to the snapshot, economy and combat builders,
 * checking each result with the matching HUD validator. The small factories fill only what these
 * rules read: side, money, equipment, round phase, checkpoint kind, radar events and source gaps.
 * The last test writes old-format rows into a real SQLite database and checks that a new
 * MatchRecordingService backs it up and repairs the round numbers.
 */
using System.Text.Json;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Local.Recordings;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dorvidex.Tests.Recordings;

/// <summary>The rules match recording rests on: snapshot parts, economy and combat analysis of made-up rounds, and the upgrade of older archives.</summary>
public sealed class RecordingRuleTests
{
    const string Ct = "76561198000000011", T = "76561198000000022", T2 = "76561198000000033";
    static readonly DateTimeOffset Start = DateTimeOffset.UnixEpoch;

    static RecordingPlayer Player(string id, TeamSide side, int money, int equipment = 1000) =>
        new(id, id, side, null, 100, money, equipment, 0, false, false, null, null!, 0, 0, 0, null!);

    /// <summary>
    /// The freeze-time flag follows the phase, so only FreezeTime games are marked as in freeze
    /// time.
    /// </summary>
    static RecordingGame Game(int round, RoundPhase phase, int ctScore = 0, params RecordingPlayer[] players) =>
        new("de_dust2", MatchPhase.Live, round, phase, phase == RoundPhase.FreezeTime, ctScore, 0, null, null, [.. players], []);

    /// <summary>
    /// A checkpoint kind starting with "freeze" gets a FreezeTime game; any other kind gets an Over
    /// game. All checkpoints belong to round 1.
    /// </summary>
    static RecordingCheckpoint Point(string kind, int second, params RecordingPlayer[] players) =>
        new(1, 1, kind, Start.AddSeconds(second), null, Game(1, kind.StartsWith("freeze") ? RoundPhase.FreezeTime : RoundPhase.Over, 0, players));

    /// <summary>
    /// Every detail holds one round numbered 1 with the given status. An economy round, when given,
    /// becomes the only economy entry.
    /// </summary>
    static MatchRecordingDetail Detail(string status, RecordingCheckpoint[] points, RecordingEconomyRound? economy = null, params RecordingGap[] gaps) =>
        new(new("r", "w", "m", "M", "de_dust2", Start, Start, "recording", Game(1, RoundPhase.Live)), [new(1, 1, status, [])], points, gaps)
        { Economy = economy is null ? null : [economy] };

    /// <summary>
    /// Without combat events, CombatEvents and CombatHasGap both stay null. The trade test expects
    /// that to give no source and a gap.
    /// </summary>
    static RecordingEconomyRound Economy(RecordingEconomyEvent[] events, RecordingCombatEvent[]? combat = null) =>
        new(1, "s", 0, 0, true, false, [.. events], new(Start, 0, []), null!) { CombatEvents = combat is null ? null : [.. combat], CombatHasGap = combat is null ? null : false };

    [Theory]
    [InlineData("ended", HudRecordedRoundStatus.Ended)]
    [InlineData("recording", HudRecordedRoundStatus.Recording)]
    [InlineData("incomplete", HudRecordedRoundStatus.Incomplete)]
    [InlineData(null, null)]
    public void SnapshotPartsAgreeOnTheRoundStatusAndMeetTheHudContract(string? stored, HudRecordedRoundStatus? shown)
    {
        // A null detail means no recording: the snapshot then has no rounds and NotRecorded
        // status.
        var detail = stored is null ? null : Detail(stored, [Point("freeze-last", 0, Player(Ct, TeamSide.CounterTerrorists, 800)), Point("round-end", 90, Player(Ct, TeamSide.CounterTerrorists, 800))]);
        var snapshot = MatchRecordingSnapshot.Build(detail, "m", "de_dust2");

        HudRecordingSnapshotValidation.Response(snapshot, "m", "de_dust2", 64);
        Assert.Equal(shown, snapshot.RoundHistory.Rounds.SingleOrDefault()?.Status);
        Assert.Equal(shown is null ? HudRoundHistoryStatus.NotRecorded : HudRoundHistoryStatus.Available, snapshot.Status);
    }

    /// <summary>
    /// Opening 3000 with 500 left reads as ForceLikely, while 4000 down to 1200 gives
    /// NoForceSignal. Both need a radar purchase and no source gap inside the freeze window from 0
    /// to 10 s; otherwise the kind and the evidence are Unknown.
    /// </summary>
    [Theory]
    [InlineData(3000, 500, true, false, HudForceBuyKind.ForceLikely, HudEvidence.Derived)]
    [InlineData(4000, 1200, true, false, HudForceBuyKind.NoForceSignal, HudEvidence.Derived)]
    [InlineData(3000, 500, false, false, HudForceBuyKind.Unknown, HudEvidence.Unknown)]
    [InlineData(3000, 500, true, true, HudForceBuyKind.Unknown, HudEvidence.Unknown)]
    public void ForceBuyNeedsAnUnbrokenFreezeTimeWithObservedPurchases(int opening, int left, bool radar, bool gap, HudForceBuyKind kind, HudEvidence evidence)
    {
        var buy = new RecordingEconomyEvent("s", 0, 0, 1, Start.AddSeconds(1), "freeze", "purchase", Ct, "weapon_galilar");
        // Setting equipment to 4000 minus what is left keeps money plus equipment at 4000 on the
        // last freeze checkpoint.
        var detail = Detail("ended", [Point("freeze-start", 0, Player(Ct, TeamSide.CounterTerrorists, opening)), Point("freeze-last", 10, Player(Ct, TeamSide.CounterTerrorists, left, 4000 - left))],
            radar ? Economy([buy]) : null, gap ? [new(Start.AddSeconds(5), "source-gap")] : []);

        var history = MatchEconomyAnalysis.Build(detail, "m", "de_dust2");

        HudEconomyHistoryValidation.Response(history, "m", "de_dust2", 64);
        var team = history.Rounds[0].Teams.Single(t => t.Side == TeamSide.CounterTerrorists);
        Assert.Equal((kind, evidence), (team.Classification, team.Evidence));
    }

    [Theory]
    [InlineData(true, false, 1, false)]
    [InlineData(true, true, 0, true)]
    [InlineData(false, false, 0, true)]
    public void TradesAreDerivedOnlyFromGapFreeCombat(bool combat, bool gap, int trades, bool hasGap)
    {
        // Kill places the victim on the side opposite the actor.
        static RecordingCombatEvent Kill(long id, int second, string actor, TeamSide side, string victim) => new("s", 0, id, second, Start.AddSeconds(second), "live", "death", "weapon_ak47",
            new(new(1, actor, actor, side), new(2, victim, victim, side == TeamSide.Terrorists ? TeamSide.CounterTerrorists : TeamSide.Terrorists), null!, null, null, null, false, null, null, null, null, null));
        // CT kills T at 20 s and T2 kills that CT at 23 s, which counts as one trade. A source gap
        // at 30 s, inside the round from 0 to 60 s, removes the trade and marks the round as
        // having a gap.
        var detail = Detail("ended", [Point("freeze-last", 0), Point("round-end", 60)],
            combat ? Economy([], [Kill(0, 20, Ct, TeamSide.CounterTerrorists, T), Kill(1, 23, T2, TeamSide.Terrorists, Ct)]) : null,
            gap ? [new(Start.AddSeconds(30), "source-gap")] : []);

        var round = MatchCombatAnalysis.Round(detail, 1);

        HudCombatValidation.Round(round);
        // The source is hlae only when radar combat is present; without combat the round still
        // reports a gap.
        Assert.Equal((trades, hasGap, combat ? "hlae" : null), (round.Trades.Length, round.HasGap, round.Source));
    }

    [Theory]
    [InlineData(2, "compact", false)]
    [InlineData(4, "economy", true)]
    public async Task OlderArchivesAreBackedUpAndTheirOffByOneRoundsRepaired(int version, string backup, bool repairedOnRead)
    {
        // A first service run creates the current database and schema, then stops so the test can
        // rewrite the file directly.
        var data = Directory.CreateTempSubdirectory("dorvidex-recordings-").FullName;
        var first = new MatchRecordingService(data, NullLogger<MatchRecordingService>.Instance);
        await first.StartAsync(default);
        await first.ListAsync("w");
        await first.StopAsync(default);
        // Rows of the old format: the round end already carries the next source round, e.g. round 1 ends as "round 2" with score 1.
        RecordingGame[] old = [Game(1, RoundPhase.FreezeTime), Game(1, RoundPhase.Live), Game(2, RoundPhase.Over, 1), Game(2, RoundPhase.FreezeTime, 1), Game(2, RoundPhase.Live, 1), Game(3, RoundPhase.Over, 2)];
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Pooling=False releases the file when the connection is disposed, so no pooled handle is
        // still open when the next service opens the database.
        using (var connection = new SqliteConnection($"Data Source={first.DatabasePath};Pooling=False"))
        {
            connection.Open();
            void Run(string sql, params object[] values)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("$" + i, values[i]);
                command.ExecuteNonQuery();
            }
            // The recording row stores the last old game as its latest state, with status
            // interrupted.
            Run("INSERT INTO recordings VALUES ('old','w','m','M','de_dust2',$0,$0,'interrupted',$1)", Start.ToString("O"), JsonSerializer.Serialize(old[^1], web));
            // Each old game becomes one observation, one second apart, with its index as the
            // source sequence.
            for (var i = 0; i < old.Length; i++)
                Run("INSERT INTO observations(recording_id,segment_id,source_sequence,received_at,payload_json) VALUES ('old','s',$0,$1,$2)", i, Start.AddSeconds(i).ToString("O"), JsonSerializer.Serialize(old[i], web));
            // Lowering user_version makes the next service read the database as that older format.
            Run($"PRAGMA user_version={version}");
        }

        var service = new MatchRecordingService(data, NullLogger<MatchRecordingService>.Instance);
        await service.StartAsync(default);
        var detail = await service.ReadAsync(Assert.Single(await service.ListAsync("w")).Id, "w");
        await service.StopAsync(default);

        // Only version 4 is expected to report the repair at read time, yet both versions must
        // come back as rounds 1 and 2, both ended.
        Assert.Equal(("old", repairedOnRead), (detail.Info.Id, detail.RoundAssignmentRepaired));
        Assert.Equal([(1, "ended"), (2, "ended")], detail.Rounds.Select(r => (r.Number, r.Status)));
        // Exactly one gzip backup must exist: before-compact for version 2 and before-economy for
        // version 4.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(service.DatabasePath)!, $"matches.sqlite.before-{backup}-*.sqlite.gz"));
        Directory.Delete(data, true);
    }
}
