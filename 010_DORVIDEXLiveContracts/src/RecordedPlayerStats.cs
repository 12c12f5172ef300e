using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Per-steam-id statistics from a recorded match.
/// </summary>
/// <param name="Rounds">Round count this steam-id appears in.</param>
/// <param name="Damage">Total damage across those rounds.</param>
/// <param name="Kills">Total kills across those rounds.</param>
/// <param name="HeadshotKills">Headshot kills (a subset of Kills).</param>
/// <param name="CoversWholeMatch">Whether <c>Rounds</c> covers every round of the match.</param>
public sealed record RecordedPlayerStats(
    [property: JsonPropertyName("rounds")] int Rounds,
    [property: JsonPropertyName("damage")] long Damage,
    [property: JsonPropertyName("kills")] long Kills,
    [property: JsonPropertyName("headshot_kills")] long HeadshotKills,
    [property: JsonPropertyName("covers_whole_match")] bool CoversWholeMatch)
{
    /// <summary>
    /// Rounds that carried headshot data. Null means it is read as Rounds.
    /// </summary>
    [JsonPropertyName("headshot_rounds")]
    public int? HeadshotRounds { get; init; }

    /// <summary>
    /// Rounds that carried damage data — the denominator for AverageDamagePerRound.
    /// Null means it is read as Rounds.
    /// </summary>
    [JsonPropertyName("damage_rounds")]
    public int? DamageRounds { get; init; }

    /// <summary>The share of this player's kills that were headshots (0–100).</summary>
    public double? HeadshotPercentage =>
        (HeadshotRounds ?? Rounds) > 0 && Kills > 0
            ? 100.0 * HeadshotKills / Kills
            : null;

    /// <summary>This player's mean damage over the rounds in which damage was recorded, when any were.</summary>
    public double? AverageDamagePerRound =>
        (DamageRounds ?? Rounds) > 0
            ? (double)Damage / (DamageRounds ?? Rounds)
            : null;
}
