using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext;
