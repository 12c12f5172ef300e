using System.Collections.Immutable;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>
/// One frame of the HLAE radar feed: player poses, new kills and the optional economy batch.
/// Sequence rises with every frame; Epoch rises when the sender restarts its kill ids.
/// </summary>
public sealed record RadarInput(long Epoch, long Sequence, double GameTimeSeconds, string? Map, ImmutableArray<RadarPlayer> Players)
{
    public ImmutableArray<KillInput> Kills { get; init; } = [];
    public EconomyInput? Economy { get; init; }
    /// <summary>Token of the economy resync the frame answers, or null.</summary>
    public string? ResyncToken { get; init; }

    /// <summary>
    /// At most 64 players with distinct SteamIDs, finite poses and health 0 to 100, at most 64
    /// valid kills, and a valid economy batch when one is sent.
    /// </summary>
    public bool IsValid() => Epoch >= 0 && Sequence >= 0 && double.IsFinite(GameTimeSeconds)
        && Map is null or { Length: > 0 and <= 64 } && ResyncToken is null or { Length: > 0 and <= 64 }
        && !Players.IsDefault && Players.Length <= 64
        && Players.All(p => p is not null && EconomyInput.Steam(p.SteamId) && p.Health is >= 0 and <= 100 && Finite(p.Position) && Finite(p.Forward))
        && Players.Select(p => p.SteamId).Distinct(StringComparer.Ordinal).Count() == Players.Length
        && !Kills.IsDefault && Kills.Length <= 64 && Kills.All(k => k is not null && k.IsValid())
        && Economy?.IsValid() != false;

    static bool Finite(Vector3State? v) => v is not null && double.IsFinite(v.X) && double.IsFinite(v.Y) && double.IsFinite(v.Z);
}
