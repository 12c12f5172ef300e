/*
 * Immutable snapshot of one round state: arrival time, optional source timestamp, scores, team ids
 * and player states.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudRoundCheckpoint(
    HudRoundCheckpointKind Kind,
    DateTimeOffset ReceivedAt,
    double? SourceTimestamp,
    int? CtScore,
    int? TScore,
    string? CtTeamId,
    string? TTeamId,
    ImmutableArray<HudRoundPlayer> Players);
