/*
 * Defines the JSON shape of a HUD message: a session-scoped envelope with a required revision,
 * optional base revision and receive time, a freshness value, and a list of keyed objects. Each
 * object names a kind and key, may be flagged removed, and carries optional payload properties
 * that System.Text.Json omits when null.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Record equality compares Objects as an ImmutableArray, which checks the underlying array by
/// reference, not element by element.
/// </summary>
public sealed record HudMessageV3(
    int SchemaVersion,
    HudMessageKindV3 Kind,
    Guid SessionId,
    long? BaseRevision,
    long Revision,
    DateTimeOffset? ReceivedAt,
    DataFreshness Freshness,
    ImmutableArray<HudObjectV3> Objects);

/// <summary>
/// Kind is not checked against which payloads are set, so any mix of payloads can be non-null.
/// </summary>
public sealed record HudObjectV3(
    HudObjectKindV3 Kind,
    string Key,
    bool Removed = false)
{
    /// <summary>
    /// WhenWritingNull drops a null payload from the written JSON, and a missing property reads
    /// back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudGameV3? Game { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudClockV3? Clock { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ManagedMatch? Match { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudRosterV3? Roster { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerIdentityV3? Identity { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerVitalsV3? Vitals { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerEquipmentV3? Equipment { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerWeaponsV3? Weapons { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerStatisticsV3? Statistics { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudPlayerPoseV3? Pose { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudRadarV3? Radar { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public RadarPlayer? RadarPlayer { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public GrenadeState? Grenade { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public KillFeedEntry? Kill { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public HudOrderV3? Order { get; init; }
}
