/*
 * Immutable record of one revocation's Steam IDs, camera IDs and invalid-player count, with
 * internal generation, scope and membership tags.
 */
namespace DORVIDEX.Maui.Cloud;

public sealed record PlayercamRevocation(bool IsTeam, string TeamId, string Label, IReadOnlyList<string> SteamIds, IReadOnlyList<Guid> CameraIds, int InvalidPlayers)
{
    internal long Generation { get; init; }

    internal string Scope { get; init; } = "";

    internal string Membership { get; init; } = "";
}
