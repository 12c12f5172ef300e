/*
 * Holds the state of one HUD session built from a numbered message stream. The first message must
 * be a snapshot at revision 1 carrying game, panel, view and options together. Each later message
 * must extend the last accepted revision by one and carry only the one part its kind names. Apply
 * stages the next panel, view, options and graph in locals and assigns the fields only at the end,
 * so a message that fails any check in this class leaves the stored fields unchanged. Until a
 * baseline is accepted, or after Reset, the read-only properties throw HudV3SyncException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DORVIDEX.Live.Contracts;

/// <summary>Tracks one independent live HUD session.</summary>
public sealed partial class HudSessionStateV3 {
    /// <summary>
    /// id and version come from the constructor and must match every panel message's HudId and
    /// Version.
    /// </summary>
    readonly string id;
    readonly string version;
    /// <summary>
    /// game takes each game message and produces the graph; graph, panel and view stay null until a
    /// baseline is accepted.
    /// </summary>
    HudV3State game;
    HudV3Graph? graph;
    HudPanelState? panel;
    HudViewStateV3? view;
    JsonElement options;

    public HudSessionStateV3(string id, string version) {
        this.id = id;
        this.version = version;
        game = new();
    }

    public HudSessionMessageV3? Message { get; private set; }
    public HudV3Graph Graph => graph ?? throw Error("A complete HUD session baseline is required.");
    public LiveSnapshot Snapshot => Graph.ToSnapshot();
    public HudPanelState Panel => panel ?? throw Error("A complete HUD session baseline is required.");
    public HudViewStateV3 View => view ?? throw Error("A complete HUD session baseline is required.");
    /// <summary>
    /// JsonElement has no null state, so whether a baseline has been accepted is read from Message
    /// instead.
    /// </summary>
    public JsonElement Options =>
        Message is not null ? options : throw Error("A complete HUD session baseline is required.");

    /// <summary>
    /// Returns to the pre-baseline state, so the next Apply must be a snapshot with revision 1.
    /// </summary>
    public void Reset() {
        game = new();
        graph = null;
        panel = null;
        view = null;
        options = default;
        Message = null;
    }

    public void Apply(HudSessionMessageV3 message) => Apply(message, null);

    /// <summary>Applies one monotonic message after copied options have been defaulted.</summary>
    /// <param name="message">Complete baseline or suffix from the same session.</param>
    /// <param name="prepareOptions">
    /// Optional consumer normalization. The prepared clone becomes the committed session
    /// state; an exception leaves the prior sequence, baseline and effective options intact.
    /// </param>
    public void Apply(HudSessionMessageV3 message, Action<JsonElement>? prepareOptions) {
        if (message is null || message.SchemaVersion != HudV3Protocol.SchemaVersion
            || message.SessionId == Guid.Empty || !Enum.IsDefined(message.Kind)
            || message.Kind == HudSessionKindV3.Unknown || !Safe(message.Revision))
            throw Error("Unsupported or malformed HUD session message.");
        // A snapshot is accepted only as the first message, with no base revision, revision 1, a
        // game snapshot, a panel carrying state rather than an action, and both view and options
        // present.
        var baseline = message.Kind == HudSessionKindV3.Snapshot;
        if (baseline
            && (Message is not null || message.BaseRevision is not null || message.Revision != 1
            || message.Game?.Kind != HudMessageKindV3.Snapshot || message.Panel?.State is null
            || message.Panel.Action is not null || message.View is null
            || message.Options is null))
            throw Error("A HUD session must start with one complete baseline.");
        // An update must share the session id and chain on the last revision. For example, after
        // revision 7 only BaseRevision 7 with Revision 8 is accepted; anything else tells the
        // caller to reconnect.
        if (!baseline
            && (Message is null || message.SessionId != Message.SessionId
            || message.BaseRevision != Message.Revision || message.Revision != Message.Revision + 1
            || Count(message) != 1 || !SelectedPayload(message)))
            throw Error("The HUD session sequence or payload is invalid. Reconnect for a fresh baseline.");
        if (baseline && Count(message) != 4) throw Error("The HUD session baseline is incomplete.");

        // The fields are assigned only after validation, cloning, prepareOptions and ApplyGraph
        // have all returned.
        var nextPanel = message.Panel is null ? panel : ValidatePanel(message.Panel, baseline);
        var nextView = message.View is null ? view : ValidateView(message.View);
        var nextOptions = options;
        if (message.Options is { } incoming) {
            if (incoming.ValueKind != JsonValueKind.Object)
                throw Error("HUD options must be an object.");
            // Clone detaches the element from its source JsonDocument, so it stays readable after
            // that document is disposed.
            nextOptions = incoming.Clone();
            prepareOptions?.Invoke(nextOptions);
        }
        var nextGraph = graph;
        // The graph is replaced only when the message carries a game payload; other updates keep
        // the previous graph.
        if (message.Game is { } itemDelta) nextGraph = game.ApplyGraph(itemDelta);
        graph = nextGraph;
        panel = nextPanel;
        view = nextView;
        options = nextOptions;
        Message = message;
    }

    HudPanelState ValidatePanel(HudPanelMessage value, bool baseline) {
        // The panel must name this session's HUD id and version and carry exactly one of State or
        // Action.
        if (value.HudId != id || value.Version != version || (value.State is null) == (value.Action is null))
            throw Error("The panel payload does not belong to this HUD session.");
        // An action is rejected in a baseline. A valid action leaves the panel state unchanged:
        // the current panel, set by the earlier baseline, is returned.
        if (value.Action is { } action) {
            if (baseline || action.Id == Guid.Empty || string.IsNullOrEmpty(action.Section)
                || string.IsNullOrEmpty(action.Name))
                throw Error("Invalid HUD panel action.");
            return panel!;
        }

        var incoming = value.State!;
        if (!Safe(incoming.Revision) || incoming.Values == null || incoming.References == null)
            throw Error("Invalid HUD panel state.");
        // Values are copied into new ordinal dictionaries with each JsonElement cloned, so the
        // committed state does not share the incoming collections. An empty key, a null section or
        // an Undefined value rejects the whole panel.
        var values = new Dictionary<string, Dictionary<string, JsonElement>>(StringComparer.Ordinal);
        foreach (var section in incoming.Values) {
            if (string.IsNullOrEmpty(section.Key) || section.Value == null)
                throw Error("Invalid HUD panel section.");
            var copied = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var field in section.Value) {
                if (string.IsNullOrEmpty(field.Key) || field.Value.ValueKind == JsonValueKind.Undefined)
                    throw Error("Invalid HUD panel field.");
                copied.Add(field.Key, field.Value.Clone());
            }
            values.Add(section.Key, copied);
        }
        var references =
            new Dictionary<string, Dictionary<string, HudPanelReference>>(StringComparer.Ordinal);
        foreach (var section in incoming.References) {
            if (string.IsNullOrEmpty(section.Key) || section.Value == null)
                throw Error("Invalid HUD panel reference section.");
            var copied = new Dictionary<string, HudPanelReference>(StringComparer.Ordinal);
            foreach (var field in section.Value) {
                if (string.IsNullOrEmpty(field.Key) || field.Value?.Id == null)
                    throw Error("Invalid HUD panel reference.");
                copied.Add(field.Key, field.Value);
            }
            references.Add(section.Key, copied);
        }
        return new HudPanelState(incoming.Revision, values) { References = references };
    }

    static HudViewStateV3 ValidateView(HudViewStateV3 value) {
        // An empty route is accepted. Any other route must be under 240 characters and start with
        // views/, and every slash-separated segment must start with a lowercase letter and use
        // only lowercase letters, digits and hyphens. For example, views/match-2 passes, views/
        // fails on its empty last segment, and views/2d fails on a leading digit.
        if (string.IsNullOrEmpty(value.InstanceId) || !Safe(value.Revision) || value.Route == null
            || value.Route.Length >= 240 || value.Route.Length > 0
            && (!value.Route.StartsWith("views/", StringComparison.Ordinal)
                || value.Route.Split('/').Any(part => part.Length == 0 || part[0] is < 'a' or > 'z'
                    || part.Any(c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))))
            throw Error("Invalid HUD manager view.");
        return value;
    }

    static bool Safe(long value) => value >= 0 && value <= HudV3Protocol.MaximumSafeInteger;

    /// <summary>
    /// Counts the parts present: a baseline needs all four, and an update exactly one.
    /// </summary>
    static int Count(HudSessionMessageV3 m) =>
        (m.Game is null ? 0 : 1) + (m.Panel is null ? 0 : 1) + (m.View is null ? 0 : 1) + (m.Options is null ? 0 : 1);

    /// <summary>The one part an update carries must be the part its kind names.</summary>
    static bool SelectedPayload(HudSessionMessageV3 m) => m.Kind switch {
        HudSessionKindV3.Game => m.Game is not null,
        HudSessionKindV3.Panel => m.Panel is not null,
        HudSessionKindV3.View => m.View is not null,
        HudSessionKindV3.Options => m.Options is not null,
        _ => false,
    };

    static HudV3SyncException Error(string message) => new(message);
}

/// <summary>Independent HUD-session sequence.</summary>
public sealed record HudSessionMessageV3(
    int SchemaVersion,
    HudSessionKindV3 Kind,
    Guid SessionId,
    long? BaseRevision,
    long Revision) {
    /// <summary>
    /// Absent parts are left out when serializing, so a written update carries only its one part.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HudMessageV3? Game { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HudPanelMessage? Panel { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public HudViewStateV3? View { get; init; }

    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public System.Text.Json.JsonElement? Options { get; init; }
}

/// <summary>Stable manager-owned root route and opaque instance cursor.</summary>
public sealed record HudViewStateV3(string InstanceId, long Revision, string Route);
