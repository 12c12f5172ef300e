using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Normalized CS2 game state read from Valve's native Game State Integration (GSI).
/// </summary>
/// <remarks>
/// This type mirrors the payload shapes emitted by CS2 GSI. Measured GSI values use
/// nullable value types so missing provider data stays distinct from observed zero,
/// false, or unknown values.
/// </remarks>
public sealed record GameState(
    string Map,
    MatchPhase? Phase,
    int? RoundNumber,
    RoundPhase? RoundPhase,
    SideState Ct,
    SideState T,
    PlayerState ObservedPlayer,
    ImmutableArray<PlayerState> Players)
{
    /// <summary>Managed server match cluster metadata.</summary>
    public ManagedMatch? ManagedMatch { get; init; }

    /// <summary>Radar map metadata and configured player icon slots.</summary>
    public RadarState? Radar { get; init; }

    /// <summary>Recent server kill-feed entries reconstructed across GSI update batches.</summary>
    public ImmutableArray<KillFeedEntry> KillFeed { get; init; } = ImmutableArray<KillFeedEntry>.Empty;

    /// <summary>Generic map classification.</summary>
    public MapKind? MapKind { get; init; }

    /// <summary>GSI provider identity and server control state.</summary>
    public ProviderState? Provider { get; init; }

    /// <summary>Map veto data for tournament-style servers.</summary>
    public TournamentDraftState? TournamentDraft { get; init; }

    /// <summary>Match victories required to win a tournament series.</summary>
    public int? MatchesToWinSeries { get; init; }

    /// <summary>Current GOTV spectator count when emitted by GSI.</summary>
    public int? CurrentSpectators { get; init; }

    /// <summary>Total combat-summary souvenirs when emitted by GSI.</summary>
    public int? SouvenirsTotal { get; init; }

    /// <summary>Reason the previous round was won.</summary>
    public RoundWinReason? RoundWinReason { get; init; }

    /// <summary>GSI output blocks configured by the server. Request blocks may be absent from responses.</summary>
    public ImmutableArray<GsiSection> AvailableSections { get; init; } = ImmutableArray<GsiSection>.Empty;

    /// <summary>Viewed player in client GSI output or observed player in spectator GSI output.</summary>
    public PlayerState? CurrentPlayer { get; init; }

    /// <summary>Game mode reported by the server and optionally duplicated under map.</summary>
    public GameMode? Mode { get; init; }

    /// <summary>Team that won the previous round.</summary>
    public TeamSide? RoundWinner { get; init; }

    /// <summary>Bomb status of the most recent round per Valve's GSI documentation.</summary>
    /// <remarks>
    /// Valve names this field <c>round.bomb</c>, but it describes the round result state such as
    /// <c>planted</c>, <c>defused</c>, <c>exploded</c>, or <c>""</c>/missing when not applicable.
    /// </remarks>
    public BombStatus? RoundBomb { get; init; }

    /// <summary>Previous-round win progression list.</summary>
    public ImmutableArray<RoundResult>? RoundWins { get; init; }

    /// <summary>Countdown state when GSI provides it.</summary>
    public CountdownState? Countdown { get; init; }

    /// <summary>Bomb state when the <c>bomb</c> block is sent.</summary>
    public BombState? Bomb { get; init; }

    /// <summary>Grenades/projectiles when emitted by GSI.</summary>
    public ImmutableArray<GrenadeState>? Grenades { get; init; }

    /// <summary>Raw source blocks of the GSI payload.</summary>
    /// <remarks>
    /// Unrecognized Valve blocks are retained as raw JSON elements for server debugging and for
    /// features that have not yet earned a typed contract shape.
    /// </remarks>
    [JsonIgnore]
    public ImmutableDictionary<string, JsonElement> SourceBlocks { get; init; } =
        ImmutableDictionary<string, JsonElement>.Empty;
}
