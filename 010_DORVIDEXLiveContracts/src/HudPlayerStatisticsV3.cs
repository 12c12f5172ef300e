/*
 * An immutable record of a player's match and recorded statistics plus nullable per-round kill,
 * headshot and damage counts.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record HudPlayerStatisticsV3(
    MatchStats? Stats,
    RecordedPlayerStats? RecordedStats,
    int? RoundKills,
    int? RoundHeadshotKills,
    int? RoundDamage);
