using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live;

/// <summary>
/// One received CS2 GSI report: the parsed game state, the provider timestamp that orders reports,
/// and the feed's raw zero-based round counter that GsiRoundNumber normalises.
/// </summary>
public sealed record GsiState(GameState Game, string? RawJson, bool WasAccepted, int? SourceRoundIndex, bool? RelayVerified,
    string? ClientSteamId, string? ServerSteamId, string? ErrorMessage, DateTimeOffset ReceivedAtUtc)
{
    public GsiState(GameState game, double? sourceTimestamp) : this(game, null, true, null, null, null, null, null, DateTimeOffset.UtcNow) =>
        SourceTimestamp = sourceTimestamp;

    /// <summary>provider.timestamp in Unix seconds; null when the report carried none.</summary>
    public double? SourceTimestamp { get; init; }
    public int? SourceRoundIndex { get; set; } = SourceRoundIndex;
}
