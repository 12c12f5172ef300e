using DORVIDEX.Live.Contracts;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudMessageV3))]
[JsonSerializable(typeof(KillFeedEntry))]
[JsonSerializable(typeof(HudSessionMessageV3))]
[JsonSerializable(typeof(HudRoundHistory))]
[JsonSerializable(typeof(HudMapAnalysis))]
[JsonSerializable(typeof(HudCombatRound))]
[JsonSerializable(typeof(HudEconomyHistory))]
[JsonSerializable(typeof(HudRecordingSnapshot))]
[JsonSerializable(typeof(HudRecordingMessage))]
[JsonSerializable(typeof(HudRecordingSelection))]
[JsonSerializable(typeof(HudRecordingState))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(HudViewStateV3))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext
{
}
