/*
 * Edits a match's map veto sequence in place. Assign records a ban, pick or decider as a CastVeto
 * and, except for bans, appends the map to the play order in Match.MapIds. Undo clears a map's
 * vetos, play slot and result entries. MovePlay and MoveDecision swap neighbours in those two
 * lists. Each of these returns early while the store workspace is read-only, and each accepted
 * change invokes Changed so the parent can react.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class VetoEditor
{
    private readonly CastImagePreview images = new();

    [Parameter, EditorRequired] public CastMatch Match { get; set; } = default!;
    [Parameter] public bool Immediate { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<CastMap> Maps { get; set; } = Array.Empty<CastMap>();
    [Parameter] public IReadOnlyList<CastMap>? AvailableMaps { get; set; }
    [Parameter, EditorRequired] public IReadOnlyList<CastTeam> Teams { get; set; } = Array.Empty<CastTeam>();
    [Parameter] public EventCallback Changed { get; set; }
    [Inject] private CastLibraryStore Store { get; set; } = default!;

    /// <summary>
    /// Maps already used in this match stay listed even when AvailableMaps no longer offers them;
    /// DistinctBy keeps the first entry per Id.
    /// </summary>
    private IReadOnlyList<CastMap> Choices => (AvailableMaps ?? Maps).Concat(Maps.Where(m => Used(m.Id))).DistinctBy(m => m.Id).ToArray();
    /// <summary>
    /// Every assignment bumps noticeRevision, so repeating the same message still counts as a new
    /// notice.
    /// </summary>
    private string? noticeValue; private long noticeRevision; private string noticeKind = "info"; private string? notice {
        get => noticeValue;
        set { noticeValue = value; noticeRevision++; }
    }
    /// <summary>
    /// A team qualifies only if it is one of the two match teams, those two differ, and it exists
    /// in Teams.
    /// </summary>
    private bool ValidTeam(string? teamId) => !string.IsNullOrEmpty(teamId) && (teamId == Match.TeamA || teamId == Match.TeamB) && Match.TeamA != Match.TeamB && Teams.Any(t => t.Id == teamId);
    /// <summary>
    /// Only picks and deciders fill MapIds, so with BestOf 3, two picks plus a decider make the
    /// match full while bans never count.
    /// </summary>
    private bool Full => Match.MapIds.Count >= Match.BestOf;
    private bool Used(string id) => Match.MapIds.Contains(id) || Match.Vetos.Any(v => v.MapId == id);
    private string Preview(string url) => images.Read(Store, url);
    private string TeamName(string? id) => Teams.FirstOrDefault(t => t.Id == id)?.Name ?? UiText.T("Team nicht gewählt");
    private string MapName(string id) => Maps.FirstOrDefault(m => m.Id == id)?.Name ?? UiText.T("Map nicht mehr vorhanden");
    private static string DecisionName(MapDecisionKind kind) => kind == MapDecisionKind.Unknown ? UiText.T("Ungeklärt") : kind.ToString();
    private async Task Assign(string id, MapDecisionKind type, string? teamId)
    {
        // Maps already used or not offered, and any kind other than ban, pick or decider, are
        // ignored without a notice.
        if (Store.WorkspaceReadOnly || Used(id) || !(AvailableMaps ?? Maps).Any(m => m.Id == id) || type is not (MapDecisionKind.Ban or MapDecisionKind.Pick or MapDecisionKind.Decider)) return;
        if (type != MapDecisionKind.Decider && !ValidTeam(teamId)) { noticeKind = "warning"; notice = UiText.T("Zwei unterschiedliche Match-Teams wählen."); return; }
        // Bans are always accepted, picks and deciders need a free slot, best-of-one allows no
        // pick, and a second decider is rejected.
        if ((type != MapDecisionKind.Ban && Full) || (type == MapDecisionKind.Pick && Match.BestOf == 1) || (type == MapDecisionKind.Decider && Match.Vetos.Any(v => v.Type == type)))
            return;
        Match.Vetos.Add(new CastVeto { MapId = id, Type = type, TeamId = type == MapDecisionKind.Decider ? null : teamId });
        if (type != MapDecisionKind.Ban) Match.MapIds.Add(id);
        noticeKind = "info"; notice = UiText.F("{0}: {1} eingetragen.", MapName(id), DecisionName(type)); await Changed.InvokeAsync();
    }
    private async Task Undo(string id)
    {
        if (Store.WorkspaceReadOnly) return;
        // A map with recorded result data cannot be removed; result entries without data are
        // dropped along with it.
        if (Match.MapResults?.Any(r => r.MapId == id && MatchResults.HasData(r)) == true)
        {
            noticeKind = "warning";
            notice = UiText.T("Zuerst das Mapergebnis zurücksetzen, bevor die Map entfernt wird.");
            return;
        }
        Match.MapResults?.RemoveAll(r => r.MapId == id);
        Match.Vetos.RemoveAll(v => v.MapId == id); Match.MapIds.Remove(id); noticeKind = "info"; notice = UiText.F("{0} ist wieder verfügbar.", MapName(id)); await Changed.InvokeAsync();
    }
    private async Task MovePlay(string id, int delta)
    {
        if (Store.WorkspaceReadOnly) return;
        var index = Match.MapIds.IndexOf(id); var target = index + delta;
        // With delta -1 at index 0 the target is -1, so the first map stays where it is.
        if (index < 0 || target < 0 || target >= Match.MapIds.Count) return;
        (Match.MapIds[index], Match.MapIds[target]) = (Match.MapIds[target], Match.MapIds[index]);
        await Changed.InvokeAsync();
    }
    private async Task MoveDecision(CastVeto veto, int delta)
    {
        if (Store.WorkspaceReadOnly) return;
        var index = Match.Vetos.IndexOf(veto);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Match.Vetos.Count) return;
        (Match.Vetos[index], Match.Vetos[target]) = (Match.Vetos[target], Match.Vetos[index]);
        await Changed.InvokeAsync();
    }
}
