using System.Collections.Immutable;

namespace DORVIDEX.Live.Contracts;

/// <summary>Layer 1 — game state: game facts only.
/// Mode is the 10man/Wingman detector (game.mode).</summary>
public sealed record HudGameV3(string Map, MatchPhase? Phase, int? RoundNumber, RoundPhase? RoundPhase, SideState Ct, SideState T)
{
    public MapKind? MapKind { get; init; }
    public ProviderState? Provider { get; init; }
    public TournamentDraftState? TournamentDraft { get; init; }
    public int? MatchesToWinSeries { get; init; }
    public int? CurrentSpectators { get; init; }
    public int? SouvenirsTotal { get; init; }
    public RoundWinReason? RoundWinReason { get; init; }
    /// <summary>
    /// Defaults to empty rather than a default array, so readers can enumerate it without first
    /// checking IsDefault.
    /// </summary>
    public ImmutableArray<GsiSection> AvailableSections { get; init; } = ImmutableArray<GsiSection>.Empty;
    /// <summary>
    /// Null when game.mode is absent, so no mode is assumed when the feed omits it.
    /// </summary>
    public GameMode? Mode { get; init; } // game.mode — the 10man/Wingman detector
    /// <summary>
    /// Null when the feed names no round winner.
    /// </summary>
    public TeamSide? RoundWinner { get; init; } // the round's winner, CT|T
    /// <summary>
    /// Bomb status as reported with the round, apart from the clock's bomb state.
    /// </summary>
    public BombStatus? RoundBomb { get; init; } // map.bomb_planted
    /// <summary>
    /// Nullable, unlike AvailableSections: null means map.roundwins was absent, while an empty
    /// array means it was present with no rounds.
    /// </summary>
    public ImmutableArray<RoundResult>? RoundWins { get; init; } // map.roundwins
}

/// <summary>Spielzeit — the current round clock and bomb state.</summary>
public sealed record HudClockV3(CountdownState? Countdown, BombState? Bomb);

/// <summary>Personen — Roster + Observed + Current.</summary>
public sealed record HudRosterV3(ImmutableArray<string> Players, string? Observed, string? Current);

/// <summary>Roster order — SteamID keys in the order the producer delivers them.</summary>
public sealed record HudOrderV3(ImmutableArray<string> Keys);

/// <summary>Spieler-Identitaet — the per-player display basics shared by roster and scoreboard rows.</summary>
public sealed record HudPlayerIdentityV3(
    string SteamId,
    string Name,
    TeamSide? Side,
    string? Clan,
    int? XpOverloadLevel,
    string? SpectationTargetSteamId,
    int? ObserverSlot);
