/*
 * Writes the picked competition, season and section onto the match, clears the narrower choices
 * whenever a broader one changes, then raises Changed so the parent can react.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class MatchCompetitionPicker : LocalizedComponent
{
    [Parameter, EditorRequired] public CastLibrary Library { get; set; } = null!;
    [Parameter, EditorRequired] public CastMatch Match { get; set; } = null!;
    [Parameter] public EventCallback Changed { get; set; }

    /// <summary>
    /// A missing or empty select value becomes null, so picking the blank option clears the field
    /// instead of storing an empty string.
    /// </summary>
    static string? Value(ChangeEventArgs e) => string.IsNullOrEmpty(e.Value?.ToString()) ? null : e.Value.ToString();

    async Task SelectCompetition(ChangeEventArgs e)
    {
        Match.CompetitionId = Value(e);
        // A new competition invalidates season, section and round together.
        Match.SeasonId = Match.CompetitionSectionId = Match.CompetitionRound = null;
        await Notify();
    }

    async Task SelectSeason(ChangeEventArgs e)
    {
        Match.SeasonId = Value(e);
        Match.CompetitionSectionId = null; // section belongs to one season
        await Notify();
    }

    async Task SelectSection(ChangeEventArgs e)
    {
        Match.CompetitionSectionId = Value(e);
        await Notify();
    }

    /// <summary>
    /// Callers await this only after the match has been updated, so the parent sees the final
    /// state.
    /// </summary>
    Task Notify() => Changed.InvokeAsync();
}
