using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// Source-generated JSON context for the HUD SDK. Sets
/// <c>PropertyNamingPolicy = CamelCase</c> so properties are emitted as
/// <c>name</c>, <c>shortName</c>, <c>seriesWins</c>, etc.
/// <para>
/// Covers <see cref="LiveSnapshot"/>, <see cref="HudPanelMessage"/> and
/// <see cref="string"/> payloads.
/// </para>
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LiveSnapshot))]
[JsonSerializable(typeof(HudPanelMessage))]
[JsonSerializable(typeof(string))]
public partial class HudSdkJson : JsonSerializerContext;
