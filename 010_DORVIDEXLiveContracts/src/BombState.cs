using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>C4/bomb state: carrier, position, and countdown.</summary>
/// <param name="State">Bomb status.</param>
/// <param name="PlayerSteamId">Carrier SteamID, when known.</param>
/// <param name="Position">Bomb world position, when known.</param>
/// <param name="SecondsRemaining">Bomb timer remaining, when known.</param>
public sealed record BombState(
    [property: JsonPropertyName("state")] BombStatus? State,
    [property: JsonPropertyName("player_steamid")] string? PlayerSteamId,
    [property: JsonPropertyName("position")] Vector3State? Position,
    [property: JsonPropertyName("seconds_remaining")] double? SecondsRemaining);
