namespace DORVIDEX.Hud.Sdk
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.KillFeedEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudSessionMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudMapAnalysis))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudCombatRound))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSelection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
