/*
 * Immutable per-match history that holds recorded rounds next to recording gaps, with schema
 * version, revision and last update time.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudRoundHistory(
    int SchemaVersion,
    string MatchId,
    string? Map,
    HudRoundHistoryStatus Status,
    string? Revision,
    DateTimeOffset? UpdatedAt,
    ImmutableArray<HudRecordedRound> Rounds,
    ImmutableArray<HudRecordingGap> Gaps);
