/*
 * Keeps the latest live snapshot with its projected display game and match, and reports whether
 * accepting a new snapshot changed any of them or its metadata.
 */
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk.Presentation;

public sealed class HudUpdateState(HudGameProjection projection)
{
    private readonly HudGameProjection projection = projection ?? throw new ArgumentNullException(nameof(projection));

    public LiveSnapshot? Snapshot { get; private set; }
    public GameState? DisplayGame { get; private set; }
    public ManagedMatch? Match { get; private set; }

    public bool Accept(LiveSnapshot next)
    {
        ArgumentNullException.ThrowIfNull(next);
        var display = projection.ForDisplay(next.Game);
        // The snapshot's own match is used first, with the game's match as the fallback.
        var match = projection.Match(next.ManagedMatch ?? next.Game?.ManagedMatch);
        // Projections are compared by reference, so an equal but new object counts as a change;
        // the first snapshot always does.
        var changed = Snapshot is not { } old ||
            !ReferenceEquals(DisplayGame, display) ||
            !ReferenceEquals(Match, match) ||
            old.SessionId != next.SessionId || old.Freshness != next.Freshness ||
            old.ReceivedAt != next.ReceivedAt || old.SchemaVersion != next.SchemaVersion;
        Snapshot = next;
        DisplayGame = display;
        Match = match;
        return changed;
    }
}
