using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Source-generated JSON metadata for the HUD wire payloads, using camel-case
/// property names so serialization works without reflection.
/// </summary>
[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(string))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class HudSdkJson : JsonSerializerContext;
