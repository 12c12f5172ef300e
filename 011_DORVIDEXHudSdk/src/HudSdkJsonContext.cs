using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
[System.Text.Json.Serialization.JsonSerializable(typeof(LiveSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudMessageV3))]
[System.Text.Json.Serialization.JsonSerializable(typeof(KillFeedEntry))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudSessionMessageV3))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudRoundHistory))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudMapAnalysis))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudCombatRound))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudEconomyHistory))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudRecordingSnapshot))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudRecordingMessage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudRecordingSelection))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudRecordingState))]
[System.Text.Json.Serialization.JsonSerializable(typeof(System.Text.Json.JsonElement))]
[System.Text.Json.Serialization.JsonSerializable(typeof(HudPanelMessage))]
[System.Text.Json.Serialization.JsonSerializable(typeof(string))]
public partial class HudSdkJson : System.Text.Json.Serialization.JsonSerializerContext;
