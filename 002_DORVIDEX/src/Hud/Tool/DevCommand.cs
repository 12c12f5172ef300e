/*
 * Defines two immutable records: a dev command needing only Kind, with every other field
 * defaulting to null, and a change carrying optional game, panel, view and options parts.
 */
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Tool;

/// <summary>
/// Values nests two string-keyed levels, so reading one JsonElement takes both keys.
/// </summary>
public sealed record DevCommand(
    string Kind,
    string? Section = null,
    string? Name = null,
    string? Value = null,
    string? Route = null,
    Dictionary<
        string,
        Dictionary<
            string,
            JsonElement>>? Values = null,
    JsonElement? Options = null,
    HudRecordingSnapshot? RecordingSnapshot = null);

internal sealed record DevChange(
    LiveSnapshot? Game = null,
    HudPanelMessage? Panel = null,
    HudViewStateV3? View = null,
    JsonElement? Options = null);
