/*
 * Immutable recording view holding the target, selection, stream, revision, status and the three
 * optional round sections.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record HudRecordingState(
    string MatchId,
    string Map,
    HudRecordingSelection Selection,
    Guid StreamId,
    string? Revision,
    HudRoundHistoryStatus Status,
    DateTimeOffset? UpdatedAt,
    bool IsSnapshot,
    HudRoundHistory? RoundHistory,
    HudMapAnalysis? MapAnalysis,
    HudEconomyHistory? EconomyHistory);
