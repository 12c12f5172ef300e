/*
 * Groups a snapshot, game, match, options, panel state and time for presentation.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk.Blazor;
public sealed record HudSnapshotPresentation<TOptions>(LiveSnapshot Snapshot,GameState DisplayGame,ManagedMatch Match,TOptions Options,HudPanelState Panel,DateTimeOffset Now);
