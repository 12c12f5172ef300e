/*
 * Defines an immutable session snapshot that is generic over its options, plus a read-only panel
 * view built from mutable panel state. HudPanelView copies every section and field into
 * ordinal-keyed read-only dictionaries and clones the JSON values. ToState copies them back out,
 * so callers can edit the returned state without changing the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

public sealed record HudSessionSnapshot<TOptions>(
    bool Ready,
    HudConnectionStatus Connection,
    HudV3Graph Game,
    HudPanelView Panel,
    HudViewStateV3 View,
    TOptions Options,
    HudSessionFault? Error,
    long Sequence = 0)
{
    /// <summary>
    /// Null when Game is null; otherwise the graph is converted again on every access, with no
    /// caching.
    /// </summary>
    public LiveSnapshot? Snapshot => Game?.ToSnapshot();
}

public sealed class HudPanelView
{
    public long Revision { get; }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>> Values { get; }

    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, HudPanelReference>> References { get; }

    internal HudPanelView(HudPanelState state)
    {
        Revision = state.Revision;
        // Clone detaches each JsonElement from the state's JsonDocument, so the view stays valid
        // after that document is disposed.
        Values = new ReadOnlyDictionary<string, IReadOnlyDictionary<string, JsonElement>>(
            state.Values.ToDictionary(
                static section => section.Key,
                static section => (IReadOnlyDictionary<string, JsonElement>)new ReadOnlyDictionary<string, JsonElement>(
                    section.Value.ToDictionary(
                        static field => field.Key,
                        static field => field.Value.Clone(),
                        StringComparer.Ordinal)),
                StringComparer.Ordinal));
        // Both dictionary levels are new here, but the HudPanelReference entries are copied as
        // they are, without any cloning.
        References = new ReadOnlyDictionary<string, IReadOnlyDictionary<string, HudPanelReference>>(
            state.References.ToDictionary(
                static section => section.Key,
                static section => (IReadOnlyDictionary<string, HudPanelReference>)new ReadOnlyDictionary<string, HudPanelReference>(
                    new Dictionary<string, HudPanelReference>(section.Value, StringComparer.Ordinal)),
                StringComparer.Ordinal));
    }

    public JsonElement? Get(string section, string field) =>
        Values.TryGetValue(section, out var fields) && fields.TryGetValue(field, out var value) ? value : null;

    /// <summary>
    /// Returns fallback for a missing section or field and for any non-string JSON kind; for
    /// example, the number 5 yields fallback, not "5".
    /// </summary>
    public string? Text(string section, string field, string? fallback = null) =>
        Get(section, field) is { ValueKind: JsonValueKind.String } value ? value.GetString() : fallback;

    /// <summary>
    /// A missing key gives null, which falls to the default arm, so an absent value, JSON null or
    /// the string "true" all return fallback.
    /// </summary>
    public bool Flag(string section, string field, bool fallback = false) =>
        Get(section, field)?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => fallback
        };

    /// <summary>
    /// Null when either the section or the field is missing.
    /// </summary>
    public HudPanelReference? Reference(string section, string field) =>
        References.TryGetValue(section, out var fields) ? fields.GetValueOrDefault(field) : null;

    /// <summary>
    /// Builds new dictionaries and clones the values again, so edits to the returned state never
    /// reach this view.
    /// </summary>
    public HudPanelState ToState() => new(
        Revision,
        Values.ToDictionary(
            static section => section.Key,
            static section => section.Value.ToDictionary(
                static field => field.Key,
                static field => field.Value.Clone(),
                StringComparer.Ordinal),
            StringComparer.Ordinal))
    {
        References = References.ToDictionary(
            static section => section.Key,
            static section => new Dictionary<string, HudPanelReference>(section.Value, StringComparer.Ordinal),
            StringComparer.Ordinal)
    };
}
