/*
 * Edits the per-map results of one match in place and raises Changed after every edit, so the
 * parent can save or re-render. A match whose MapResults is null only shows the stored WinsA:WinsB
 * series score and offers to switch to per-map results. Once that list exists, the component
 * renders one row per id in Match.MapIds, with a status select, two score inputs, the winner text
 * and a reset button. Rows find or create their CastMapResult entry in Match.MapResults during
 * render, so rendering can add entries to the match. The series score and the winner come from
 * MatchResults.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
using System.Globalization;

namespace DORVIDEX.Maui.Components;

public class MapResultsEditor : LocalizedComponent
{
    /// <summary>
    /// This instance is mutated directly; Changed is the only signal the parent receives.
    /// </summary>
    [Parameter, EditorRequired] public CastMatch Match { get; set; } = default!;
    [Parameter] public IReadOnlyList<CastMap> Maps { get; set; } = Array.Empty<CastMap>();
    [Parameter] public IReadOnlyList<CastTeam> Teams { get; set; } = Array.Empty<CastTeam>();
    [Parameter] public EventCallback Changed { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "map-results");
        builder.OpenElement(2, "h2");
        builder.AddContent(3, UiText.T("Mapergebnisse"));
        builder.CloseElement();
        // Null marks the older manually set series score; an empty list already counts as using
        // per-map results.
        if (Match.MapResults is null)
        {
            builder.OpenElement(4, "p");
            builder.AddContent(5, UiText.T("Alter manuell gesetzter Serienstand:"));
            builder.AddContent(6, " ");
            builder.AddContent(7, Match.WinsA);
            builder.AddContent(8, ":");
            builder.AddContent(9, Match.WinsB);
            builder.AddContent(10, ". Es liegen keine einzelnen Mapergebnisse vor.");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Enable));
            builder.AddContent(14, UiText.T("Mapergebnisse verwenden (alten Serienstand ersetzen)"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(15, "p");
            builder.OpenElement(16, "strong");
            builder.AddContent(17, UiText.T("Serienstand:"));
            builder.AddContent(18, " ");
            // In this branch the score comes from MatchResults instead of the stored WinsA/WinsB
            // shown above.
            builder.AddContent(19, MatchResults.WinsA(Match));
            builder.AddContent(20, ":");
            builder.AddContent(21, MatchResults.WinsB(Match));
            builder.CloseElement();
            builder.AddContent(22, " ");
            builder.AddContent(23, UiText.T("· Aus abgeschlossenen Maps berechnet."));
            builder.CloseElement();
            if (Match.MapIds.Count == 0)
            {
                builder.OpenElement(24, "p");
                builder.AddAttribute(25, "class", "support");
                builder.AddContent(26, UiText.T("Zuerst Spielmaps über Pick/Ban festlegen."));
                builder.CloseElement();
            }
            // Rows follow the order of MapIds, not the order of the entries in MapResults.
            foreach (var id in Match.MapIds)
            {
                RenderRow(builder, id);
            }
        }
        builder.CloseElement();
    }

    private void RenderRow(RenderTreeBuilder builder, string id)
    {
        // Result may append a new entry to Match.MapResults, so merely showing a map creates its
        // result.
        var r = Result(id);
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "map-result-row");
        builder.SetKey(id);
        builder.OpenElement(29, "strong");
        // Converts the zero-based list position into the 1-based number shown, e.g. index 0 shows
        // "1. ".
        builder.AddContent(30, Match.MapIds.IndexOf(id) + 1);
        builder.AddContent(31, ". ");
        // The name is left empty when the id matches no entry in Maps.
        builder.AddContent(32, Maps.FirstOrDefault(m => m.Id == id)?.Name);
        builder.CloseElement();
        builder.AddMarkupContent(33, "\r\n");
        builder.OpenElement(34, "label");
        builder.AddContent(35, "Status");
        builder.OpenElement(36, "select");
        builder.AddAttribute(37, "value", BindConverter.FormatValue(r.Status, culture: null));
        // Writes the status and notifies the parent; SetUpdatesAttributeName lets the renderer
        // keep the select's value in step with the event, as @bind does.
        builder.AddAttribute(38, "onchange", EventCallback.Factory.CreateBinder<MapResultStatus>(this, value => { r.Status = value; return ChangedAsync(); }, r.Status));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", (object)MapResultStatus.Pending);
        builder.AddContent(41, UiText.T("Offen"));
        builder.CloseElement();
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", (object)MapResultStatus.Live);
        builder.AddContent(44, UiText.T("Läuft"));
        builder.CloseElement();
        builder.OpenElement(45, "option");
        builder.AddAttribute(46, "value", (object)MapResultStatus.Completed);
        builder.AddContent(47, UiText.T("Abgeschlossen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\r\n");
        builder.OpenElement(49, "label");
        builder.AddContent(50, TeamName(Match.TeamA));
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "type", "number");
        builder.AddAttribute(53, "min", "0");
        // Scores can be edited only once the map is no longer Pending.
        builder.AddAttribute(54, "disabled", r.Status == MapResultStatus.Pending);
        builder.AddAttribute(55, "value", BindConverter.FormatValue(r.ScoreA, CultureInfo.InvariantCulture));
        // Binds as int? in InvariantCulture, so clearing the field stores null instead of failing
        // to parse.
        builder.AddAttribute(56, "onchange", EventCallback.Factory.CreateBinder<int?>(this, value => { r.ScoreA = value; return ChangedAsync(); }, r.ScoreA, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\r\n");
        builder.OpenElement(58, "label");
        builder.AddContent(59, TeamName(Match.TeamB));
        builder.OpenElement(60, "input");
        builder.AddAttribute(61, "type", "number");
        builder.AddAttribute(62, "min", "0");
        builder.AddAttribute(63, "disabled", r.Status == MapResultStatus.Pending);
        builder.AddAttribute(64, "value", BindConverter.FormatValue(r.ScoreB, CultureInfo.InvariantCulture));
        builder.AddAttribute(65, "onchange", EventCallback.Factory.CreateBinder<int?>(this, value => { r.ScoreB = value; return ChangedAsync(); }, r.ScoreB, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n");
        builder.OpenElement(67, "span");
        var winner = MatchResults.Winner(Match, r);
        // Shows the winner's name when MatchResults returns one; otherwise Completed rows ask for
        // both scores without a tie, and all other rows show that there is no winner yet.
        builder.AddContent(68, winner is not null
            ? UiText.F("Sieger: {0}", TeamName(winner))
            : r.Status == MapResultStatus.Completed ? UiText.T("Beide Punkte eintragen; kein Gleichstand.") : UiText.T("Noch kein Sieger"));
        builder.CloseElement();
        builder.AddMarkupContent(69, "\r\n");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Reset(r)));
        builder.OpenComponent<DorvidexIcon>(72);
        builder.AddComponentParameter(73, "Name", "arrow-back-up");
        builder.CloseComponent();
        builder.AddContent(74, UiText.T("Ergebnis zurücksetzen"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The fallback text covers both a null team id and an id that is not in Teams.
    /// </summary>
    private string TeamName(string? id) => Teams.FirstOrDefault(t => t.Id == id)?.Name ?? UiText.T("Team nicht gewählt");
    private CastMapResult Result(string id)
    {
        // The null-forgiving operators rely on RenderRow being called only in the branch where
        // MapResults is non-null.
        var result = Match.MapResults!.Find(r => r.MapId == id);
        if (result is not null) { return result; }
        result = new CastMapResult { MapId = id };
        Match.MapResults!.Add(result);
        return result;
    }
    /// <summary>
    /// Replacing null with an empty list switches the component to per-map mode; the legacy
    /// WinsA/WinsB values are no longer shown afterwards.
    /// </summary>
    private Task Enable() { Match.MapResults = []; return Changed.InvokeAsync(); }
    private Task ChangedAsync() => Changed.InvokeAsync();
    /// <summary>
    /// Returns the result to its initial state, Pending with both scores null, which also disables
    /// the score inputs again.
    /// </summary>
    private Task Reset(CastMapResult r) { r.Status = MapResultStatus.Pending; r.ScoreA = r.ScoreB = null; return Changed.InvokeAsync(); }
}
