/*
 * Immutable sponsor record, where Image is nullable so a sponsor may lack one.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record ManagedCompetitionSponsor(
    string Id,
    string Name,
    string? Image);
