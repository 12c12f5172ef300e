/*
 * Decides whether two HUD object snapshots carry the same content by comparing value fields and
 * collection contents instead of collection references. Equal checks the shared header (kind, key,
 * removed flag), then dispatches on kind to the payload that kind fills; nested match data
 * descends through Match, Competition and Structure. Each payload is copied with its collections
 * swapped for the other side's, so the built-in == sees only scalar fields, and the Sequence
 * overloads compare the collections element by element.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace DORVIDEX.Live.Contracts;
internal static class HudV3Values
{
    public static bool Equal(HudObjectV3 a, HudObjectV3 b)
    {
        if (ReferenceEquals(a, b) || a == b) return true;
        // Differing headers short-circuit before any payload is inspected; a kind not listed in
        // the switch yields false even when headers match.
        if (a.Kind != b.Kind || a.Key != b.Key || a.Removed != b.Removed) return false;
        return a.Kind switch
        {
            HudObjectKindV3.Game => a.Game is { } x && b.Game is { } y &&
                x with { AvailableSections = y.AvailableSections, RoundWins = y.RoundWins } == y &&
                Sequence(x.AvailableSections, y.AvailableSections) && Sequence(x.RoundWins, y.RoundWins),
            HudObjectKindV3.ManagedMatch => Match(a.Match!, b.Match!),
            HudObjectKindV3.Roster => a.Roster is { } x && b.Roster is { } y && x.Observed == y.Observed && x.Current == y.Current && Sequence(x.Players, y.Players),
            HudObjectKindV3.PlayerEquipment => a.Equipment is { } x && b.Equipment is { } y &&
                x with { Weapons = y.Weapons } == y && Sequence(x.Weapons, y.Weapons),
            HudObjectKindV3.PlayerWeapons => a.Weapons is { } x && b.Weapons is { } y && Sequence(x.Weapons, y.Weapons),
            HudObjectKindV3.Radar => a.Radar is { } x && b.Radar is { } y &&
                x with { Players = y.Players } == y && Sequence(x.Players, y.Players),
            HudObjectKindV3.Grenade => a.Grenade is { } x && b.Grenade is { } y &&
                x with { Flames = y.Flames } == y && Sequence(x.Flames, y.Flames),
            HudObjectKindV3.GrenadeOrder or HudObjectKindV3.KillOrder => a.Order is { } x && b.Order is { } y && Sequence(x.Keys, y.Keys),
            _ => false,
        };
    }

    private static bool Match(ManagedMatch x, ManagedMatch y) =>
        ReferenceEquals(x, y) || x is not null && y is not null &&
        x with { Maps = y.Maps, Vetos = y.Vetos, Competition = y.Competition } == y &&
        Sequence(x.Maps, y.Maps) && Sequence(x.Vetos, y.Vetos) && Competition(x.Competition, y.Competition);

    private static bool Competition(ManagedCompetition x, ManagedCompetition y) =>
        ReferenceEquals(x, y) || x is not null && y is not null &&
        x with { Sections = y.Sections, Sponsors = y.Sponsors, Structure = y.Structure } == y &&
        Sequence(x.Sections, y.Sections) && Sequence(x.Sponsors, y.Sponsors) && Structure(x.Structure, y.Structure);

    private static bool Structure(ManagedCompetitionStructure x, ManagedCompetitionStructure y) =>
        ReferenceEquals(x, y) || x is not null && y is not null && Sequence(x.Seasons, y.Seasons) && Sequence(x.Sections, y.Sections);

    /// <summary>
    /// Two default arrays count as equal and a default never equals an initialized one, so
    /// SequenceEqual only runs when both arrays are initialized.
    /// </summary>
    internal static bool Sequence<T>(ImmutableArray<T> x, ImmutableArray<T> y) => x.IsDefault == y.IsDefault && (x.IsDefault || x.SequenceEqual(y));
    /// <summary>
    /// Both absent counts as equal; one absent and one present does not.
    /// </summary>
    internal static bool Sequence<T>(ImmutableArray<T>? x, ImmutableArray<T>? y) => x.HasValue == y.HasValue && (!x.HasValue || Sequence(x.Value, y.Value));
    /// <summary>
    /// Two nulls are equal through ReferenceEquals; exactly one null is unequal.
    /// </summary>
    private static bool Sequence<T>(IReadOnlyList<T>? x, IReadOnlyList<T>? y) => ReferenceEquals(x, y) || x is not null && y is not null && x.SequenceEqual(y);
}
