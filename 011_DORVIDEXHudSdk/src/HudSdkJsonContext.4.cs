using System.Collections.Immutable;
using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
// ---- Snapshots ----
[JsonSerializable(typeof(LiveSnapshot))]
// ---- Wire envelopes ----
[JsonSerializable(typeof(HudMessageV3))]
[JsonSerializable(typeof(KillFeedEntry))]
[JsonSerializable(typeof(HudSessionMessageV3))]
// ---- History ----
[JsonSerializable(typeof(HudRoundHistory))]
[JsonSerializable(typeof(HudMapAnalysis))]
[JsonSerializable(typeof(HudCombatRound))]
[JsonSerializable(typeof(HudEconomyHistory))]
// ---- Recording ----
[JsonSerializable(typeof(HudRecordingSnapshot))]
[JsonSerializable(typeof(HudRecordingMessage))]
[JsonSerializable(typeof(HudRecordingSelection))]
[JsonSerializable(typeof(HudRecordingState))]
// ---- Subscription / panel ----
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(HudPanelMessage))]
// ---- Misc ----
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext
{
}
