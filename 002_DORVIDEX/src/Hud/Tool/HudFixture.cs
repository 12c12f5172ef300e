using System.Collections.Immutable;
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Tool;

/// <summary>
/// Synthetic data for <c>dev</c>: snapshots played in order every IntervalMilliseconds, and an
/// optional recording. Session, revision and receive time are set when a snapshot is played.
/// </summary>
public sealed record HudFixture(LiveSnapshot[] Snapshots, int IntervalMilliseconds = 1000, bool Loop = true)
{
    public HudRecordingSnapshot? RecordingSnapshot { get; init; }

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static HudFixture Read(string path) =>
        JsonSerializer.Deserialize<HudFixture>(File.ReadAllText(path), Json)
        ?? throw new InvalidDataException($"Invalid fixture: {path}");

    /// <summary>Throws unless every snapshot plays as a v3 feed and the recording is well formed.</summary>
    public static void Validate(HudFixture fixture)
    {
        if (fixture.Snapshots is not { Length: > 0 and <= 1000 } || fixture.Snapshots.Any(snapshot => snapshot?.Game is null))
        {
            throw new InvalidDataException("A fixture needs 1..1000 snapshots, each with game state.");
        }
        if (fixture.IntervalMilliseconds is < 16 or > 60_000)
        {
            throw new InvalidDataException("intervalMilliseconds must be between 16 and 60000.");
        }
        var encoder = new HudV3Encoder();
        var session = Guid.NewGuid();
        for (var index = 0; index < fixture.Snapshots.Length; index++)
        {
            encoder.Encode(fixture.At(index, session, index + 1, DateTimeOffset.UtcNow));
        }
        if (fixture.RecordingSnapshot is { } recording)
        {
            HudRecordingSnapshotValidation.Response(recording, recording.MatchId, recording.Map, 64);
        }
    }

    public LiveSnapshot At(int index, Guid session, long revision, DateTimeOffset now) =>
        Snapshots[index] with { SessionId = session, Revision = revision, ReceivedAt = now };

    /// <summary>
    /// A live round on de_mirage at 100 ms per tick: the round clock runs down for 115 s, players
    /// lose health as it runs, and each round is won by the side that lost the previous one.
    /// </summary>
    public static LiveSnapshot Synthetic(long tick, DateTimeOffset now)
    {
        var round = (int)(tick / 1150);
        var seconds = tick % 1150 / 10.0;
        var players = Enumerable.Range(0, 10).Select(index => new PlayerState(
            "7656119800000000" + index,
            (index < 5 ? "CT " : "T ") + (index % 5 + 1),
            index < 5 ? TeamSide.CounterTerrorists : TeamSide.Terrorists,
            PlayerActivity.Playing,
            Math.Max(0, 100 - (int)(seconds * (index % 5 + 1) / 5)))
        {
            Money = 800 + 1000 * round,
            Stats = new MatchStats(round + index % 3, index % 2, round, 0, 2 * round),
        }).ToImmutableArray();
        var game = new GameState(
            "de_mirage", MatchPhase.Live, round + 1, RoundPhase.Live,
            new SideState("Counter-Terrorists", (round + 1) / 2), new SideState("Terrorists", round / 2),
            players[0], players)
        {
            Countdown = new CountdownState(CountdownPhase.Live, 115 - seconds),
        };
        return new LiveSnapshot(HudProtocol.SchemaVersion, Guid.Empty, tick + 1, now, DataFreshness.Live, game);
    }
}
