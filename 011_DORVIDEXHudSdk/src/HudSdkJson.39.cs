using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase
)]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.LiveSnapshot))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudMessageV3))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.KillFeedEntry))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudSessionMessageV3))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudRoundHistory))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudMapAnalysis))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudCombatRound))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudEconomyHistory))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudRecordingSnapshot))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudRecordingMessage))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudRecordingSelection))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudRecordingState))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
[JsonSerializable(typeof(DORVIDEX.Live.Contracts.HudPanelMessage))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext;
