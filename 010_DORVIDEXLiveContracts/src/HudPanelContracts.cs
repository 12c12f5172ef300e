/*
 * Shapes the messages sent to and from a HUD panel: an id and version plus an optional action or
 * state of per-section JSON field values. A converter maps enums to and from camelCase names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public sealed record HudPanelReference(string Id, string Name, string Image, string TeamId, bool Missing);

public sealed record HudPanelState(long Revision, Dictionary<string, Dictionary<string, JsonElement>> Values)
{
    public Dictionary<string, Dictionary<string, HudPanelReference>> References { get; init; } = new();
    /// <summary>
    /// Returns the string only if the section and field exist and hold a JSON string; anything else
    /// gives null.
    /// </summary>
    public string? Text(string section, string field) => Values.TryGetValue(section, out var fields) && fields.TryGetValue(field, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Only a JSON true counts; false, the string "true" or a missing field all give false.
    /// </summary>
    public bool Flag(string section, string field) => Values.TryGetValue(section, out var fields) && fields.TryGetValue(field, out var value) && value.ValueKind == JsonValueKind.True;
}
public sealed record HudPanelMessage(string HudId, string Version, HudPanelState? State = null, HudPanelAction? Action = null);
public sealed record HudPanelAction(Guid Id, string Section, string Name, string Value);

public sealed class HudEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("Expected enum name.");

        var value = reader.GetString();
        foreach (var candidate in Enum.GetValues<T>())
        {
            // Matching is exact, so "teamSide" finds TeamSide but "TeamSide" does not.
            if (JsonNamingPolicy.CamelCase.ConvertName(candidate.ToString()) == value)
                return candidate;
        }

        // Unmatched names fall back to the zero value instead of throwing.
        return default;
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
    {
        // Undefined numeric values are written as "unknown".
        writer.WriteStringValue(JsonNamingPolicy.CamelCase.ConvertName(Enum.IsDefined(value) ? value.ToString() : "Unknown"));
    }
}
