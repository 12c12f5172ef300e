using System.Text.Json;
using System.Text.Json.Serialization;
using Contracts = DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(Contracts.LiveSnapshot))]
[JsonSerializable(typeof(Contracts.HudMessageV3))]
[JsonSerializable(typeof(Contracts.KillFeedEntry))]
[JsonSerializable(typeof(Contracts.HudSessionMessageV3))]
[JsonSerializable(typeof(Contracts.HudRoundHistory))]
[JsonSerializable(typeof(Contracts.HudMapAnalysis))]
[JsonSerializable(typeof(Contracts.HudCombatRound))]
[JsonSerializable(typeof(Contracts.HudEconomyHistory))]
[JsonSerializable(typeof(Contracts.HudRecordingSnapshot))]
[JsonSerializable(typeof(Contracts.HudRecordingMessage))]
[JsonSerializable(typeof(Contracts.HudRecordingSelection))]
[JsonSerializable(typeof(Contracts.HudRecordingState))]
[JsonSerializable(typeof(JsonElement))]
[JsonSerializable(typeof(Contracts.HudPanelMessage))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext;
