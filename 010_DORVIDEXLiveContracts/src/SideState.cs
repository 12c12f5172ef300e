namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Represents the public scoreboard state for one Counter-Strike team side.
/// </summary>
/// <remarks>
/// CS2 GSI reports <c>ct</c> and <c>t</c> independently from the map.
/// </remarks>
/// <param name="Name">The display name for the team, such as <c>Counter Terrorists</c>.</param>
/// <param name="Score">The current team score, when one has been reported.</param>
public sealed record SideState(string Name, int? Score)
{
    /// <summary>Country flag code for tournament matches when emitted by GSI.</summary>
    public string? Flag { get; init; }

    /// <summary>Server-managed consecutive round losses when emitted by GSI.</summary>
    public int? ConsecutiveRoundLosses { get; init; }

    /// <summary>Tactical timeouts remaining for this side.</summary>
    public int? TimeoutsRemaining { get; init; }

    /// <summary>Match victories used by tournament series scoring.</summary>
    public int? MatchesWon { get; init; }
}
