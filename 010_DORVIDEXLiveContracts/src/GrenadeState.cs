using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>Grenade projectile or its effect.</summary>
/// <param name="Id">Grenade id.</param>
/// <param name="Type">Grenade kind.</param>
/// <param name="OwnerSteamId">Thrower SteamID when known.</param>
/// <param name="Position">Latest position, when known.</param>
/// <param name="Velocity">Latest velocity, when known.</param>
/// <param name="LifetimeSeconds">Lifetime in seconds, when known.</param>
/// <param name="EffectTimeSeconds">Effect time in seconds, when known.</param>
public sealed record GrenadeState(
    [property: JsonPropertyName("id")] string? Id,
    [property: JsonPropertyName("type")] GrenadeKind? Type,
    [property: JsonPropertyName("owner_steamid")] string? OwnerSteamId,
    [property: JsonPropertyName("position")] Vector3State? Position,
    [property: JsonPropertyName("velocity")] Vector3State? Velocity,
    [property: JsonPropertyName("lifetime_seconds")] double? LifetimeSeconds,
    [property: JsonPropertyName("effect_time_seconds")] double? EffectTimeSeconds)
{
    /// <summary>Flame points of the grenade, when known.</summary>
    [JsonPropertyName("flames")]
    public ImmutableArray<FlamePoint>? Flames { get; init; }
}
