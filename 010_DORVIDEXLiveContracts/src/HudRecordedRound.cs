/*
 * Immutable record pairing a round number and status with that round's checkpoint snapshots.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudRecordedRound(
    int Number,
    HudRecordedRoundStatus Status,
    ImmutableArray<HudRoundCheckpoint> Checkpoints);
