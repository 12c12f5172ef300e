using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEXHudTemplate;

/// <summary>The host options this HUD reads; dorviDex sends more, which are ignored.</summary>
public sealed class HudOptions
{
    public string? TournamentName { get; set; }
}

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(HudOptions))]
public sealed partial class HudJson : JsonSerializerContext;
