using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>
/// A complete V3 session envelope paired with the hydrated snapshot required
/// by the existing S/G/R/W HUD projection.
/// </summary>
public sealed record HudSessionUpdateV3(
    HudSessionMessageV3 Message,
    LiveSnapshot Snapshot,
    HudPanelState Panel,
    HudViewStateV3 View,
    System.Text.Json.JsonElement Options)
{
    /// <summary>
    /// A snapshot carries every part, so it also sets each of the Updated flags below.
    /// </summary>
    public bool IsSnapshot => Message.Kind == HudSessionKindV3.Snapshot;
    /// <summary>
    /// Any other kind sets only its own flag. Kinds not listed here set none.
    /// </summary>
    public bool GameUpdated => IsSnapshot || Message.Kind == HudSessionKindV3.Game;
    public bool PanelUpdated => IsSnapshot || Message.Kind == HudSessionKindV3.Panel;
    public bool ViewUpdated => IsSnapshot || Message.Kind == HudSessionKindV3.View;
    public bool OptionsUpdated => IsSnapshot || Message.Kind == HudSessionKindV3.Options;

    /// <summary>Typed G-frame view. Null for a panel/view/options-only update.</summary>
    public HudV3Update? GameUpdate => Message.Game is null
        ? null
        : new HudV3Update(Message.Game, Snapshot);

    /// <summary>Typed P-frame. Null for a non-panel update.</summary>
    public HudPanelMessage? PanelMessage => Message.Panel;
}
