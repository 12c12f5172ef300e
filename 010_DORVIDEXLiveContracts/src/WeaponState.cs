using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>One weapon in a player's inventory.</summary>
/// <param name="Slot">Inventory slot.</param>
/// <param name="Name">Weapon name.</param>
/// <param name="Type">Weapon category.</param>
/// <param name="State">Weapon state.</param>
/// <param name="PaintKit">The weapon skin's paint-kit id, when one is known.</param>
/// <param name="AmmoClip">Rounds currently in the magazine, when the weapon carries a magazine.</param>
/// <param name="AmmoClipMax">Magazine capacity, when the weapon carries a magazine.</param>
/// <param name="AmmoReserve">Spare rounds held outside the magazine, when reported.</param>
public sealed record WeaponState(
    [property: JsonPropertyName("slot")] string? Slot,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("type")] WeaponCategory? Type,
    [property: JsonPropertyName("state")] WeaponStatus? State,
    [property: JsonPropertyName("paintkit")] string? PaintKit,
    [property: JsonPropertyName("ammo_clip")] int? AmmoClip,
    [property: JsonPropertyName("ammo_clip_max")] int? AmmoClipMax,
    [property: JsonPropertyName("ammo_reserve")] int? AmmoReserve)
{
    /// <summary>Weapon kind, when known.</summary>
    [JsonPropertyName("kind")]
    public WeaponKind? Kind { get; init; }
}
