/*
 * Immutable positional records describe a match's economy history, which holds rounds and
 * recording gaps; each round nests its own events, player entries and team force-buy assessments.
 */
using System;
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed partial record HudEconomyHistory(
    int SchemaVersion,
    string MatchId,
    string Map,
    HudRoundHistoryStatus Status,
    string? Revision,
    DateTimeOffset? UpdatedAt,
    ImmutableArray<HudEconomyRound> Rounds,
    ImmutableArray<HudRecordingGap> Gaps);

public sealed partial record HudEconomyRound(
    int Number,
    HudRecordedRoundStatus Status,
    string? Source,
    HudEvidence EventCoverage,
    bool HasGap,
    ImmutableArray<HudEconomyEvent> Events,
    ImmutableArray<HudEconomyPlayer> Players,
    ImmutableArray<HudForceBuyAssessment> Teams);

/// <summary>
/// Each event records two timings, a wall-clock receive time and game-clock seconds; Phase and Item
/// are nullable.
/// </summary>
public sealed record HudEconomyEvent(
    string Id,
    DateTimeOffset ReceivedAt,
    double GameTimeSeconds,
    RoundPhase? Phase,
    HudEconomyEventKind Kind,
    string SteamId,
    string? Item,
    HudEvidence Evidence);
