/*
 * Immutable records for a live match feed: kill entries with killer, victim and optional assister,
 * and snapshots that wrap game state with a revision and freshness.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record KillParticipant(
    int EntityIndex,
    string SteamId,
    string Name,
    TeamSide? Side);

public sealed record KillFeedEntry(
    long Id,
    Guid ConnectionId,
    long Epoch,
    double GameTimeSeconds,
    KillParticipant Killer,
    KillParticipant Victim,
    KillParticipant? Assister,
    string Weapon,
    WeaponKind WeaponKind,
    bool FlashAssist,
    bool Headshot,
    bool Wallbang,
    bool AttackerBlind,
    bool ThroughSmoke,
    bool NoScope)
{
    /// <summary>
    /// Left out of serialized JSON when null, so the key appears only on entries that carry a
    /// traded kill.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public KillFeedEntry? TradedKill { get; init; }
}

public sealed record LiveSnapshot(
    int SchemaVersion,
    Guid SessionId,
    long Revision,
    DateTimeOffset? ReceivedAt,
    DataFreshness Freshness,
    GameState Game)
{
    public ManagedMatch? ManagedMatch { get; init; }

    /// <summary>
    /// These three counters are ignored by System.Text.Json, so they live only on in-memory
    /// instances and read as zero after a JSON round trip.
    /// </summary>
    [JsonIgnore]
    public long GsiSequence { get; init; }
    [JsonIgnore]
    public long MediaContextGeneration { get; init; }
    [JsonIgnore]
    public long GsiMediaBoundarySequence { get; init; }
}
