/*
 * Declares the JSON shape of HUD panel settings: sections hold inputs, and inputs may offer named
 * choices.
 */
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Field types are read and written as camelCase strings, and integer values are rejected.
/// </summary>
public sealed class HudPanelFieldTypeConverter
    : JsonStringEnumConverter<HudPanelFieldType> {
    public HudPanelFieldTypeConverter()
        : base(namingPolicy: System.Text.Json.JsonNamingPolicy.CamelCase, allowIntegerValues: false) { }
}
public sealed record HudPanelChoice(string Name, string Label);
public sealed record HudPanelInput(
    HudPanelFieldType Type,
    string Name,
    string Label,
    HudPanelChoice[]? Values = null);
public sealed record HudPanelSection(
    string Name,
    string Label,
    HudPanelInput[] Inputs);
