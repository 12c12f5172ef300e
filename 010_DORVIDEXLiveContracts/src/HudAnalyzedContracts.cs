/*
 * Immutable records describing one analyzed round: its number, status, buy and end receive times,
 * one row per player and per team, and optional combat data. A System.Text.Json attribute shapes
 * how the round is serialized.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record HudAnalyzedRound(
    int Number,
    HudRecordedRoundStatus Status,
    DateTimeOffset? BuyReceivedAt,
    DateTimeOffset? EndReceivedAt,
    ImmutableArray<HudAnalyzedPlayer> Players,
    ImmutableArray<HudAnalyzedTeam> Teams)
{
    /// <summary>
    /// When Combat is null, the property is left out of the serialized JSON instead of being
    /// written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public HudCombatRound? Combat { get; init; }
}

public sealed record HudAnalyzedPlayer(
    string SteamId,
    string Name,
    TeamSide? Side,
    string? TeamId,
    int? Kills,
    int? HeadshotSampleKills,
    int? HeadshotKills,
    int? Damage,
    HudBuyClass BuyClass,
    int? BuyEquipmentValue,
    bool? Survived,
    int? SavedEquipmentValue,
    ImmutableArray<WeaponState>? SavedWeapons);

public sealed record HudAnalyzedTeam(
    TeamSide Side,
    string TeamId,
    int BuyPlayers,
    long? Money,
    long? EquipmentValue,
    HudBuyClass BuyClass,
    int EndPlayers,
    int? Survivors,
    long? SavedEquipmentValue);
