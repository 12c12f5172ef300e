/*
 * Groups one session message with the game graph, panel state, view state and raw JSON options.
 */
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

internal sealed record HudSessionGraphUpdateV3(
    HudSessionMessageV3 Message,
    HudV3Graph Game,
    HudPanelState Panel,
    HudViewStateV3 View,
    JsonElement Options);
