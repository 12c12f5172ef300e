/*
 * Backs a Razor component that shows teams, players and matches from a cast library, tracks a
 * selected match, and lets the user activate, deactivate, delete or reassign items. Reload reads
 * the store at initialization and on every Changed event from the store. Each mutation runs
 * through Act, which reloads after a success and sets a message after a failure. The selected
 * match id survives reloads unless the store's data directory changes. Dispose detaches the
 * handler that OnInitialized attached.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Localization;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public partial class CastManagement : LocalizedComponent, IDisposable
{
    private const string TeamKind = "team";
    private const string MatchKind = "match";
    [Parameter] public string Kind { get; set; } = "teams";
    [Parameter] public EventCallback OpenCast { get; set; }
    /// <summary>
    /// pendingTeam and pendingMatch hold an item awaiting deletion. Both are cleared by any
    /// successful Act and by a workspace switch; pendingMatch is also cleared when another match is
    /// selected.
    /// </summary>
    private CastLibrary? data; private CastTeam? pendingTeam; private CastMatch? pendingMatch;
    private DataList<CastMatch>? matchList;
    private string? selectedMatchId;
    private string workspaceDirectory = "";
    private string teamTab = "teams";
    [Inject] private CloudMatchImportService Imports { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private CastLibraryStore Store { get; set; } = null!;

    private CastMatch? SelectedMatch => data?.Matches.Find(m => m.Id == selectedMatchId);

    /// <summary>
    /// messageRevision rises on every assignment to message, including repeats of the same text and
    /// resets to null.
    /// </summary>
    private long messageRevision;
    private string? messageValue;
    private string? message
    {
        get => messageValue;
        set
        {
            messageValue = value;
            messageRevision++;
        }
    }
    /// <summary>
    /// A player with a null or empty TeamId counts as unassigned. Without loaded data the sequence
    /// is empty.
    /// </summary>
    private IEnumerable<CastPlayer> UnassignedPlayers => data?.Players.Where(p => string.IsNullOrEmpty(p.TeamId)) ?? [];
    /// <summary>
    /// Both sides are trimmed and compared ignoring case, so name "Alpha" with short name "alpha "
    /// yields false.
    /// </summary>
    private static bool DistinctShortName(CastTeam team) => !string.IsNullOrWhiteSpace(team.ShortName) &&
        !string.Equals(team.Name.Trim(), team.ShortName.Trim(), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Unlike the short-name check, this comparison is case-sensitive.
    /// </summary>
    private static bool DistinctSteamId(CastPlayer player) => !string.IsNullOrWhiteSpace(player.SteamId) &&
        !string.Equals(player.Name.Trim(), player.SteamId.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Coaches are counted among the team's members and then subtracted. For example, 5 members
    /// including 1 coach give the player text for 4, followed by " · 1 Coach".
    /// </summary>
    private string RosterSummary(CastTeam team)
    {
        var players = data.Players.Where(p => p.TeamId == team.Id).ToArray();
        var coaches = players.Count(p => p.IsCoach);
        return UiText.F("{0} Spieler", players.Length - coaches) +
            (coaches > 0 ? $" · {coaches} {(coaches == 1 ? "Coach" : "Coaches")}" : "");
    }

    /// <summary>
    /// A match without a stored id sends an empty string as the id.
    /// </summary>
    private Task<DORVIDEX.Contracts.ImportedMatch> FetchUpdate(CastMatch match, CancellationToken cancel) =>
        Imports.FetchAsync(new("faceit", match.FaceitId ?? "", false), cancel);

    /// <summary>
    /// A new dictionary is built on each read. The lambdas read data when they run, so they follow
    /// later reloads. A team matches "Im aktiven Match" if it is on either side of the active
    /// match.
    /// </summary>
    private IReadOnlyDictionary<string, Func<CastTeam, bool>> TeamFilters => new Dictionary<string, Func<CastTeam, bool>>
    {
        ["Mit Spielern"] = t => data.Players.Any(p => p.TeamId == t.Id),
        ["Ohne Spieler"] = t => !data.Players.Any(p => p.TeamId == t.Id),
        ["Im aktiven Match"] = t => data.Matches.Any(m => m.Id == data.ActiveMatchId && (m.TeamA == t.Id || m.TeamB == t.Id))
    };
    /// <summary>
    /// The search text joins the team's name, its short name, and the name and Steam id of each
    /// member.
    /// </summary>
    private string TeamSearch(CastTeam t) => t.Name + " " + t.ShortName + " " + string.Join(" ", data.Players.Where(p => p.TeamId == t.Id).Select(PlayerSearch));
    private static string PlayerSearch(CastPlayer p) => p.Name + " " + p.SteamId;

    /// <summary>
    /// An id with no matching map joins as an empty entry. For example, ids [a, x] with x unknown
    /// give "A → ".
    /// </summary>
    private string MapSummary(CastMatch m) => m.MapIds.Count == 0 ? UiText.T("Noch keine Maps zugeordnet") :
        string.Join(" → ", m.MapIds.Select(id => data.Maps.Find(map => map.Id == id)?.Name));

    private string MatchSearch(CastMatch m) => $"{m.Name} {TeamName(m.TeamA)} {TeamName(m.TeamB)} BO{m.BestOf} {MapSummary(m)} {CompetitionCatalog.Summary(data, m)}";
    private IReadOnlyDictionary<string, Func<CastMatch, bool>> MatchFilters => CompetitionCatalog.MatchFilters(data, new Dictionary<string, Func<CastMatch, bool>>
    {
        ["Aktiv im HUD"] = m => m.Id == data.ActiveMatchId,
        ["Inaktiv"] = m => m.Id != data.ActiveMatchId,
        ["BO1"] = m => m.BestOf == 1,
        ["BO3"] = m => m.BestOf == 3,
        ["BO5"] = m => m.BestOf == 5,
        ["BO7"] = m => m.BestOf == 7
    });

    private static IReadOnlyDictionary<string, Func<CastPlayer, bool>> PlayerFilters => new Dictionary<string, Func<CastPlayer, bool>>
    {
        ["Mit Spielerbild"] = p => !string.IsNullOrEmpty(p.Avatar),
        ["Ohne Spielerbild"] = p => string.IsNullOrEmpty(p.Avatar)
    };

    protected override void OnInitialized() { Reload(); Store.Changed += Changed; }
    private void Changed() => InvokeAsync(() => { Reload(); StateHasChanged(); });
    private void Reload()
    {
        try
        {
            var nextWorkspace = Store.DataDirectory;
            var next = Store.Load();
            // The directory comparison ignores case. Load runs first, so if it throws, the
            // selection stays untouched.
            if (!string.Equals(workspaceDirectory, nextWorkspace, StringComparison.OrdinalIgnoreCase))
            {
                selectedMatchId = null;
                pendingMatch = null;
                pendingTeam = null;
                workspaceDirectory = nextWorkspace;
            }
            data = next;
            // The fallback prefers the active match, then the first match by name in
            // culture-aware, case-insensitive order. For example, "beta" and "Alpha" with none
            // active selects "Alpha".
            if (SelectedMatch is null)
                selectedMatchId = data.Matches.Find(m => m.Id == data.ActiveMatchId)?.Id
                    ?? data.Matches.OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase).FirstOrDefault()?.Id;
        }
        catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        { message = UiText.T("Die Verwaltung konnte nicht geladen werden."); }
    }
    private void SelectMatch(string id)
    {
        // An unknown id or unloaded data leaves the selection unchanged.
        if (data?.Matches.Any(m => m.Id == id) != true) return;
        selectedMatchId = id;
        pendingMatch = null;
    }
    public Task FocusSearchAsync() => matchList?.FocusSearchAsync() ?? Task.CompletedTask;
    private async Task OpenSelectedCast()
    {
        var selected = SelectedMatch;
        if (selected is null) return;
        // The match is activated only when it is not already active. If saving that change fails,
        // OpenCast is not invoked.
        if ((data!.ActiveMatchId != selected.Id) && !Act(() => Store.SetActiveMatch(selected.Id))) return;
        await OpenCast.InvokeAsync();
    }
    private void DeactivateSelected() { var selected = SelectedMatch; if (selected is not null && data!.ActiveMatchId == selected.Id) Act(() => Store.SetActiveMatch(null)); }
    /// <summary>
    /// Deletion needs a writable workspace and a pending match that is still the selected one.
    /// </summary>
    private void DeleteSelected() { if (!Store.WorkspaceReadOnly && pendingMatch is { } original && original.Id == selectedMatchId) Act(() => Store.DeleteMatch(original)); }
    private void DeletePendingTeam() { if (!Store.WorkspaceReadOnly && pendingTeam is { } original) Act(() => Store.DeleteTeam(original)); }

    /// <summary>
    /// Kind "teams" opens the team editor; any other value opens the match editor.
    /// </summary>
    private void Create() => Editors.Open(Kind == "teams" ? TeamKind : MatchKind);
    private string? TeamName(string id) => data?.Teams.Find(t => t.Id == id)?.Name;
    private void Assign(string id, string? team)
    {
        if (!string.IsNullOrEmpty(team)) Act(() => Store.AssignPlayer(id, team));
    }
    private bool Act(Action action)
    {
        // The message is cleared before Reload runs, so a load failure inside Reload can still set
        // a new one. Because Reload catches its own errors, the result stays true in that case.
        try { action(); pendingTeam = null; pendingMatch = null; message = null; Reload(); return true; }
        catch (InvalidDataException exception) { message = exception.Message; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { message = UiText.T("Änderung konnte nicht gespeichert werden."); }
        return false;
    }
    /// <summary>
    /// Detaches the handler added in OnInitialized.
    /// </summary>
    public void Dispose() => Store.Changed -= Changed;
}
