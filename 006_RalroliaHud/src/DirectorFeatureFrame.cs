/*
 * Holds per-frame director inputs: candidates, current kill count and bomb carrier.
 */
namespace Ralrolia.Hud;

public sealed record DirectorFeatureFrame(
    IReadOnlyList<Dictionary<string, object?>> Candidates,
    int KillsNow,
    string? BombCarrier);
