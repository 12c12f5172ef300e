/*
 * Immutable positional records carry a map-level match summary, with identifiers, optional
 * metadata and arrays of per-player side statistics, rounds and gaps. They only hold data and
 * compute nothing.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Record equality compares each ImmutableArray by its underlying array reference, so equal
/// contents in separately built arrays compare unequal.
/// </summary>
public sealed record HudMapAnalysis(
    int SchemaVersion,
    string MatchId,
    string Map,
    HudRoundHistoryStatus Status,
    string? Revision,
    DateTimeOffset? UpdatedAt,
    string? BuyRuleVersion,
    ImmutableArray<HudPlayerSideStatistics> Players,
    ImmutableArray<HudAnalyzedRound> Rounds,
    ImmutableArray<HudRecordingGap> Gaps);

public sealed record HudPlayerSideStatistics(
    string SteamId,
    string Name,
    TeamSide? Side,
    int Rounds,
    int KillRounds,
    long? Kills,
    int HeadshotRounds,
    int DamageRounds,
    long HeadshotSampleKills,
    long HeadshotKills,
    long Damage,
    double? HeadshotPercentage,
    double? AverageDamagePerRound,
    bool CoversObservedRounds,
    int DoubleKills,
    int TripleKills,
    int QuadKills,
    int FivePlusKills);
