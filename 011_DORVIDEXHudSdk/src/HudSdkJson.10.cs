using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Source-generated JSON serializer context for the payloads consumed by the HUD SDK.
/// </summary>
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
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext;
