/*
 * Immutable records hold a player's vitals, equipment and weapon state. Every member except Slot
 * is nullable, so an instance can carry only some values, and, being records, instances compare by
 * value.
 */
using System;
using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

public sealed record HudPlayerVitalsV3(
    PlayerActivity? Activity,
    int? Health,
    int? Armor,
    bool? Helmet,
    int? Flashed,
    int? Smoked,
    int? Burning);

public sealed record HudPlayerEquipmentV3(
    bool? DefuseKit,
    int? Money,
    int? EquipmentValue,
    ImmutableArray<HudWeaponDefinitionV3>? Weapons);

public sealed record HudWeaponDefinitionV3(
    string Slot,
    string? Name,
    WeaponCategory? Type,
    string? PaintKit,
    WeaponKind? Kind);

public sealed record HudPlayerWeaponsV3(
    ImmutableArray<HudWeaponRuntimeV3>? Weapons);

/// <summary>
/// Slot is the one member this shares with HudWeaponDefinitionV3, so a runtime entry and a
/// definition can be paired by it.
/// </summary>
public sealed record HudWeaponRuntimeV3(
    string Slot,
    WeaponStatus? State,
    int? AmmoClip,
    int? AmmoClipMax,
    int? AmmoReserve);
