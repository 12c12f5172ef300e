using System.Text.Json;
using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(string))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class HudSdkJson : JsonSerializerContext
{
}
