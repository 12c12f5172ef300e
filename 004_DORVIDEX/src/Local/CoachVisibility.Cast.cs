/*
 * Removes every player whose SteamId matches a library player flagged as coach from a game state.
 * When a coach actually sits in a player row, the remaining rows are also renumbered by their
 * source observer slot. Observed and current player, radar players and kill feed entries are
 * filtered the same way.
 */
using System.Collections.Immutable;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public static class CoachVisibility
{
    public static GameState Apply(GameState game, CastLibrary library)
    {
        // Coaches aus den aktiven CS2-Slots entfernen, ihre Zeilen rücken auf 1–10. Radar/Killfeed
        // bekommen dasselbe Zugehörigkeits-Endergebnis, damit kein Overlay Coachdaten behält.
        HashSet<string> coaches = library.Players
            .Where(p => p.IsCoach)
            .Select(p => p.SteamId)
            .ToHashSet(StringComparer.Ordinal);
        // With no coaches in the library, the same state instance is returned untouched.
        if (coaches.Count == 0)
        {
            return game;
        }

        bool ForeignCoach(string? id) => id is not null && coaches.Contains(id);
        // Slots are only renumbered when a coach occupies a row; otherwise every player keeps its
        // existing ObserverSlot.
        bool compactSlots = game.Players.Any(p => ForeignCoach(p.SteamId));
        IEnumerable<PlayerState> visiblePlayers = game.Players.Where(p => !ForeignCoach(p.SteamId));
        if (compactSlots)
        {
            // Players without a non-negative source slot sort last and later get a null slot.
            visiblePlayers = visiblePlayers.OrderBy(p => p.SourceObserverSlot is >= 0 ? p.SourceObserverSlot.Value : int.MaxValue);
        }
        // Slot comes from the sorted position: index 0 gives 1, index 8 gives 9, index 9 gives
        // (9+1)%10 = 0, and index 10 or more gives null.
        var players = visiblePlayers
            .Select((p, index) => compactSlots
                ? p with { ObserverSlot = p.SourceObserverSlot is >= 0 && index < 10 ? (index + 1) % 10 : null }
                : p)
            .ToImmutableArray();
        PlayerState? VisiblePlayer(PlayerState? p)
        {
            if (p is null || ForeignCoach(p.SteamId))
            {
                return null;
            }
            if (!compactSlots)
            {
                return p;
            }
            string? id = p.SteamId;
            // The observed or current player takes its renumbered slot from the rebuilt list by
            // SteamId, or null if it has no SteamId or no match.
            PlayerState? updated = id is null ? null : players.FirstOrDefault(candidate => candidate.SteamId == id);
            return p with { ObserverSlot = updated?.ObserverSlot };
        }
        // A kill entry is dropped if its killer, victim or assister is a coach.
        return game with
        {
            Players = players,
            ObservedPlayer = VisiblePlayer(game.ObservedPlayer),
            CurrentPlayer = VisiblePlayer(game.CurrentPlayer),
            Radar = game.Radar is null ? null : game.Radar with
            {
                Players = game.Radar.Players.Where(p => !ForeignCoach(p.SteamId)).ToImmutableArray()
            },
            KillFeed = game.KillFeed.Where(k => !ForeignCoach(k.Killer?.SteamId) && !ForeignCoach(k.Victim.SteamId) && !ForeignCoach(k.Assister?.SteamId)).ToImmutableArray()
        };
    }
}
