/*
 * Immutable snapshot of one game state for a recording, holding the map, phase, round, scores,
 * team ids, players and per-round statistics.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local.Recordings;

public sealed record RecordingGame(
    string? Map,
    MatchPhase? Phase,
    int Round,
    RoundPhase? RoundPhase,
    bool Freeze,
    int? CtScore,
    int? TScore,
    string? CtTeamId,
    string? TTeamId,
    ImmutableArray<RecordingPlayer> Players,
    ImmutableArray<RoundPlayerStatistics> RoundStatistics)
{
    public int RoundNumberFormat { get; init; }

    /// <summary>
    /// Defaults to true, so an instance that never sets it treats the round end as confirmed.
    /// </summary>
    public bool RoundEndConfirmed { get; init; } = true;

    /// <summary>
    /// A null value is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<RecordingCashFlow>? FreezeCash { get; init; }
}
