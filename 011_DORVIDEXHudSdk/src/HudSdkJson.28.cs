/*
 * Declares a System.Text.Json serializer context for the HUD and live-contract message types, so
 * their JSON metadata is produced at build time instead of through runtime reflection. Callers
 * pass this context, or one of its per-type properties, to JsonSerializer when reading or writing
 * these payloads.
 */
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.CodeDom.Compiler;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk
{
    // The class is partial because the source generator fills in the metadata members for each
    // type listed below, plus the types reachable through their properties. The camel-case policy
    // maps a property such as RoundNumber to "roundNumber" in both directions. Asking this context
    // for a root type that is not listed, and not reached from one that is, fails at runtime, so
    // new message types must be added here.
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
