using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudMessageV3))]
[JsonSerializable(typeof(KillFeedEntry))]
// v0.2 additions — server-wrapped Session channel + round history HTTP endpoint + per-round analysis
[JsonSerializable(typeof(HudSessionMessageV3))]
[JsonSerializable(typeof(HudRoundHistory))]
[JsonSerializable(typeof(HudMapAnalysis))]
[JsonSerializable(typeof(HudCombatRound))]
[JsonSerializable(typeof(HudEconomyHistory))]
// v0.3 recording / wager HUD
[JsonSerializable(typeof(HudRecordingSnapshot))]
[JsonSerializable(typeof(HudRecordingMessage))]
[JsonSerializable(typeof(HudRecordingSelection))]
[JsonSerializable(typeof(HudRecordingState))]
[JsonSerializable(typeof(System.Text.Json.JsonElement))]
// CS2 panel overlay: client-synthesized C2S ops + server S2C acks
[JsonSerializable(typeof(HudPanelMessage))]
// Teammate notifications — destination-refused outcome text is a plain JSON
// string on the wire; nothing else in the HUD serializes a bare string.
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext {}
