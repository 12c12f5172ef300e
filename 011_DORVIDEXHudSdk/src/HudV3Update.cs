using System.Collections.Immutable;
using System.Linq;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

/// <summary>V3 G-frame delta with the hydrated snapshot needed by every HUD renderer.</summary>
public sealed record HudV3Update(
    HudMessageV3 Message,
    LiveSnapshot Snapshot)
{
    public bool IsSnapshot => Message.Kind == HudMessageKindV3.Snapshot;

    public ImmutableArray<HudObjectV3> Objects => Message.Objects;

    /// <summary>
    /// A null key matches any object of the kind. A delta with no objects reports no change.
    /// </summary>
    public bool Changed(HudObjectKindV3 kind, string? key = null) =>
        Message.Objects.Any(value => value.Kind == kind && (key is null || value.Key == key));
}
