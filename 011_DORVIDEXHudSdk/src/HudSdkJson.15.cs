using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Live = DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSerializable(typeof(Live.LiveSnapshot))]
[JsonSerializable(typeof(Live.HudMessageV3))]
[JsonSerializable(typeof(Live.KillFeedEntry))]
[JsonSerializable(typeof(Live.HudSessionMessageV3))]
[JsonSerializable(typeof(Live.HudRoundHistory))]
[JsonSerializable(typeof(Live.HudMapAnalysis))]
[JsonSerializable(typeof(Live.HudCombatRound))]
[JsonSerializable(typeof(Live.HudEconomyHistory))]
[JsonSerializable(typeof(Live.HudRecordingSnapshot))]
[JsonSerializable(typeof(Live.HudRecordingMessage))]
[JsonSerializable(typeof(Live.HudRecordingSelection))]
[JsonSerializable(typeof(Live.HudRecordingState))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Live.HudPanelMessage))]
[JsonSerializable(typeof(string))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
public partial class HudSdkJson : JsonSerializerContext
{
}
