/*
 * Holds one round's economy record: its events plus two per-player weapon snapshots, each stamped
 * with arrival time and game clock, along with flags for whether the round start was seen and
 * whether a gap occurred.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DORVIDEX.Local.Recordings;

/// <summary>One round worth of round-derived economy stats.</summary>
public sealed record RecordingEconomyRound(
    int Number,
    string Source,
    long Timeline,
    long RoundToken,
    bool StartObserved,
    bool HasGap,
    ImmutableArray<RecordingEconomyEvent> Events,
    RecordingEconomyWeapons FreezeWeapons,
    RecordingEconomyWeapons EndWeapons)
{
    /// <summary>
    /// Dropped from JSON when null, so a round without combat data is written without this key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<RecordingCombatEvent>? CombatEvents { get; init; }
    /// <summary>
    /// Nullable so that an unset flag stays distinct from false and is also left out of JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CombatHasGap { get; init; }
}

/// <summary>One game-state observation carrying the per-player weapon inventory.</summary>
public sealed record RecordingEconomyWeapons(
    DateTimeOffset ReceivedAt,
    double GameTimeSeconds,
    ImmutableArray<EconomyWeaponInput> Players);
