/*
 * Declares a System.Text.Json serializer context for the HUD SDK, so the live snapshot, HUD
 * message, recording and panel contracts can be serialized and deserialized with precomputed
 * metadata instead of runtime reflection.
 */
namespace DORVIDEX.Hud.Sdk
{
    // Only the listed root types, and the types reachable through their properties, get metadata
    // here, so a new root type needs its own attribute before it can be used with this context.
    // The camel-case policy applies to every listed contract, so a property named KillCount is
    // read and written as killCount. JsonElement and string are registered so raw JSON fragments
    // and plain strings can go through the same context.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.KillFeedEntry))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudSessionMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudMapAnalysis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudCombatRound))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSelection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
