using System.Collections.Immutable;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>
/// Converts upstream feed text that was encoded to explicit Unicode presentation characters.
/// Except for captures that already contain the same encoded text, raw players stay raw.
/// </summary>
public static class PlayerNameText
{
    // Preserve genuine user input such as "M&Ms" and pair this with safe
    // element text rendering. Already encoded entities become real characters.
    public static string Plain(string source) => System.Net.WebUtility.HtmlDecode(source);

    public static GameState Project(GameState source)
    {
        // When no name needs decoding, the same instance is returned, so callers can detect that
        // nothing changed.
        if (!(source.Players.Any(p => NeedsNormalization(p.Name)) ||
            NeedsNormalization(source.ObservedPlayer?.Name) ||
            NeedsNormalization(source.CurrentPlayer?.Name) ||
            source.KillFeed.Any(k => NeedsNormalization(k.Killer?.Name) || NeedsNormalization(k.Victim.Name) || NeedsNormalization(k.Assister?.Name))))
        {
            return source;
        }

        // Once one name needs decoding, every name is decoded, which leaves already plain names
        // unchanged.
        return source with
        {
            Players = source.Players.Select(Project).ToImmutableArray(),
            ObservedPlayer = Project(source.ObservedPlayer),
            CurrentPlayer = Project(source.CurrentPlayer),
            KillFeed = source.KillFeed.Select(k => k with
            {
                Killer = Project(k.Killer),
                Victim = Project(k.Victim),
                Assister = Project(k.Assister)
            }).ToImmutableArray()
        };
    }

    /// <summary>
    /// Names without '&amp;' skip the decode; a name counts only when decoding actually changes it.
    /// </summary>
    internal static bool NeedsNormalization(string? name) => name?.Contains('&') == true && Plain(name) != name;
    internal static PlayerState? Project(PlayerState? p) => p is null ? null : p with { Name = Plain(p.Name) };
    internal static KillParticipant? Project(KillParticipant? p) => p is null ? null : p with { Name = Plain(p.Name) };
}
