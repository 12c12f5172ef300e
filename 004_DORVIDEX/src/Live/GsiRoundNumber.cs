using System;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live;

public static class GsiRoundNumber
{
    /// <summary>
    /// Maps the feed's zero-based counter to the shown round: 6 becomes 7. int.MaxValue is rejected
    /// because adding one would overflow. Null stays null.
    /// </summary>
    public static int? FromSource(int? source, MatchPhase? phase, RoundPhase? roundPhase) => source switch
    {
        null => null,
        < 0 or int.MaxValue => throw new FormatException("Invalid source round counter."),
        _ when phase == MatchPhase.GameOver || roundPhase == RoundPhase.Over => Math.Max(1, source.Value),
        _ => source.Value + 1
    };

    public static GameState Normalize(GsiState incoming, GameState? previous, int? previousSourceRound)
    {
        // Without a counter in the frame, the game state is returned unchanged.
        if (incoming.SourceRoundIndex is not { } source) return incoming.Game;
        var game = incoming.Game;
        var number = FromSource(source, game.Phase, game.RoundPhase);
        // On a round-end or full-time frame right after a live frame on the same map and provider
        // with the same counter, a previous number one higher is kept, so the display does not step back.
        if ((game.Phase == MatchPhase.GameOver || game.RoundPhase == RoundPhase.Over) && previous is not null &&
            previous.Phase == MatchPhase.Live &&
            previous.Map == game.Map &&
            previous.Provider?.SteamId == game.Provider?.SteamId &&
            previousSourceRound == source &&
            previous.RoundNumber == number + 1)
        {
            number = previous.RoundNumber;
        }
        return game with { RoundNumber = number };
    }
}
