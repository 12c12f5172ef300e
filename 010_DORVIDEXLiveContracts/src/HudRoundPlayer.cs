/*
 * Immutable player state held by a checkpoint; only SteamId is required, and every other field,
 * including the weapon list, may be null.
 */
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudRoundPlayer(
    string SteamId,
    string? Name,
    TeamSide? Side,
    string? TeamId,
    int? Health,
    int? Money,
    int? EquipmentValue,
    int? Armor,
    bool? Helmet,
    bool? DefuseKit,
    ImmutableArray<WeaponState>? Weapons);
