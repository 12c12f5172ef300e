/*
 * Immutable records describing a live snapshot of one player, with vectors for position and facing
 * and cumulative match stats. Nearly every member is nullable, so an unknown value stays unset
 * instead of defaulting to zero or false.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record PlayerState(
    string? SteamId,
    string? Name,
    TeamSide? Side,
    PlayerActivity? Activity,
    int? Health
)
{
    /// <summary>
    /// Picks the first weapon whose State is Active, so it is null when Weapons is null or no
    /// weapon is active.
    /// </summary>
    public WeaponState? ActiveWeapon => Weapons?.FirstOrDefault(static w => w.State == WeaponStatus.Active);
    /// <summary>
    /// Stays null while Health is unknown; otherwise true only above zero, so a Health of 0 gives
    /// false.
    /// </summary>
    public bool? IsAlive => Health is null ? null : Health > 0;
    public string? Clan { get; init; }
    public int? XpOverloadLevel { get; init; }
    public string? SpectationTargetSteamId { get; init; }
    public int? ObserverSlot { get; init; }
    /// <summary>
    /// The attribute targets the property, so System.Text.Json leaves SourceObserverSlot out of
    /// JSON output and does not read it from input.
    /// </summary>
    [property: JsonIgnore]
    public int? SourceObserverSlot { get; init; }
    public int? Armor { get; init; }
    public bool? Helmet { get; init; }
    public bool? DefuseKit { get; init; }
    public int? Money { get; init; }
    public int? EquipmentValue { get; init; }
    public int? Flashed { get; init; }
    public int? Smoked { get; init; }
    public int? Burning { get; init; }
    public int? RoundKills { get; init; }
    public int? RoundHeadshotKills { get; init; }
    public int? RoundDamage { get; init; }
    public Vector3State? Position { get; init; }
    public Vector3State? Forward { get; init; }
    public MatchStats? Stats { get; init; }
    public RecordedPlayerStats? RecordedStats { get; init; }
    public ImmutableArray<WeaponState>? Weapons { get; init; }
}

public sealed record Vector3State(double X, double Y, double Z);

public sealed record MatchStats(
    int? Kills,
    int? Assists,
    int? Deaths,
    int? Mvps,
    int? Score
);
