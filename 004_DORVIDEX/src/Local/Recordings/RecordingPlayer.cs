/*
 * Immutable snapshot of one player in a recording, covering identity, side, team, health, economy,
 * equipment and match and round statistics.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Local.Recordings;

using DORVIDEX.Live.Contracts;

public sealed record RecordingPlayer(
    string SteamId,
    string Name,
    TeamSide? Side,
    string? TeamId,
    int? Health,
    int? Money,
    int? EquipmentValue,
    int? Armor,
    bool? Helmet,
    bool? DefuseKit,
    ImmutableArray<WeaponState>? Weapons,
    MatchStats MatchStats,
    int? RoundKills,
    int? RoundHeadshotKills,
    int? RoundDamage,
    RecordedPlayerStats Statistics);
