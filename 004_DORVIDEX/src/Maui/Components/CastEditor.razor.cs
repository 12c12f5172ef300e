/*
 * Edits one team, map, map pool or match from the cast library, picked by Session.Kind. On init it
 * loads the library from the injected store, finds the original entry by Session.Id and edits a
 * JSON deep copy, so the stored object stays untouched until Save. Team sessions also copy the
 * players whose TeamId matches. A Store.Changed subscription refreshes the lookup lists and, for
 * matches, takes up map results saved elsewhere. User actions check busy, CurrentWorkspace and
 * read-only state first, mark the session dirty, and Save hands the originals plus the edited
 * copies to the store before closing the session.
 */
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class CastEditor : DORVIDEX.Localization.LocalizedComponent, IDisposable
{
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    [Parameter, EditorRequired] public CastEditorSession Session { get; set; } = default!;
    /// <summary>
    /// Working copies of the edited entry; only the one matching Session.Kind is filled from the
    /// library, the others keep their defaults.
    /// </summary>
    private CastMapPool pool = new();
    private List<CastMapPool> pools = [];
    private CastMap map = new();
    private List<CastMap> maps = [];
    private CastTeam team = new();
    private CastMatch match = new();
    private CastLibrary competitionLibrary = new();
    /// <summary>
    /// roster holds the edited player copies, while originalRoster keeps the library's own player
    /// objects so SaveTeam can compare before and after.
    /// </summary>
    private List<CastPlayer> roster = [];
    private List<CastPlayer> originalRoster = [];
    private DataList<CastPlayer>? rosterList;
    private ElementReference playerHeading;
    private ElementReference playerNameInput;
    /// <summary>
    /// focusPlayerPending asks OnAfterRenderAsync to move focus once; focusPlayerName chooses the
    /// name input over the heading.
    /// </summary>
    private bool focusPlayerPending;
    private bool focusPlayerName;
    private bool showRoster;
    private CastPlayer? selectedPlayer;
    /// <summary>
    /// Two-step removal: a player is removed only after being marked here, and only the selected
    /// player can be marked.
    /// </summary>
    private CastPlayer? pendingPlayerRemoval;
    private List<CastTeam> teams = [];
    /// <summary>
    /// A null original means the session creates a new entry.
    /// </summary>
    private CastMapPool? originalPool;
    private CastMap? originalMap;
    private CastTeam? originalTeam;
    private CastMatch? originalMatch;
    /// <summary>
    /// Counts every assignment to message, so setting the same text again still yields a new
    /// revision.
    /// </summary>
    private long messageRevision;
    private string? messageValue;
    /// <summary>
    /// Data directory captured at init; CurrentWorkspace turns false once the store points
    /// elsewhere.
    /// </summary>
    private string workspaceDirectory = "";
    /// <summary>
    /// Cancelled on Dispose or when the workspace changes, which stops any running Import.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly CastImagePreview images = new();
    private bool loaded, busy, disposed;

    private static string PlayerSearch(CastPlayer p) => p.Name + " " + p.SteamId;

    private static string PlayerLabel(CastPlayer player) =>
        string.IsNullOrWhiteSpace(player.Name) ? UiText.T("Neuer Spieler") : player.Name;

    /// <summary>
    /// False for a blank SteamId or one equal to the trimmed name, e.g. Name "abc " with SteamId
    /// "abc" gives false.
    /// </summary>
    private static bool DistinctSteamId(CastPlayer player) =>
        !string.IsNullOrWhiteSpace(player.SteamId) && !string.Equals(player.Name.Trim(), player.SteamId.Trim(), StringComparison.Ordinal);

    /// <summary>
    /// The SteamId is not trimmed, so a 16-character id or one with a trailing space counts as
    /// incomplete.
    /// </summary>
    private static bool Incomplete(CastPlayer player) =>
        string.IsNullOrWhiteSpace(player.Name) || player.SteamId.Length != 17;

    private void SelectPlayer(CastPlayer player)
    {
        // Ignores clicks on players that are no longer in the roster.
        if (busy || !CurrentWorkspace || !roster.Contains(player))
        {
            return;
        }

        // Switching to another player drops a pending removal so the confirmation never applies to
        // the wrong player.
        if (!ReferenceEquals(selectedPlayer, player))
        {
            pendingPlayerRemoval = null;
        }

        selectedPlayer = player;
        focusPlayerPending = true;
        focusPlayerName = false;
    }

    private void AddPlayer()
    {
        if (Store.WorkspaceReadOnly || busy || !CurrentWorkspace)
        {
            return;
        }

        // For a new team this is the Id of the fresh CastTeam copy, which SaveTeam receives
        // together with the roster.
        var player = new CastPlayer { TeamId = team.Id };
        roster.Add(player);
        selectedPlayer = player;
        pendingPlayerRemoval = null;
        showRoster = true;
        rosterList?.Reset();
        // Asks for the name input to take focus after the next render.
        focusPlayerPending = focusPlayerName = true;
        MarkDirty();
    }

    private void RequestPlayerRemoval(CastPlayer player)
    {
        if (Store.WorkspaceReadOnly || !ReferenceEquals(selectedPlayer, player) || !roster.Contains(player))
        {
            return;
        }

        pendingPlayerRemoval = player;
    }

    private void RemovePlayer(CastPlayer player)
    {
        if (Store.WorkspaceReadOnly)
        {
            return;
        }

        // Players are compared with List equality, so the player must still be in the roster.
        var index = roster.IndexOf(player);
        if (index < 0)
        {
            return;
        }

        roster.RemoveAt(index);
        pendingPlayerRemoval = null;
        if (ReferenceEquals(selectedPlayer, player))
        {
            // Selects the player that moved into the removed slot, or the new last one; removing
            // index 2 of 3 selects index 1.
            selectedPlayer = roster.Count == 0 ? null : roster[Math.Min(index, roster.Count - 1)];
        }
        MarkDirty();
    }

    /// <summary>
    /// Builds a new dictionary on each access; the keys are German UI labels shown as filter names.
    /// </summary>
    private static IReadOnlyDictionary<string, Func<CastPlayer, bool>> RosterFilters => new Dictionary<string, Func<CastPlayer, bool>>
    {
        ["Mit Spielerbild"] = p => !string.IsNullOrEmpty(p.Avatar),
        ["Ohne Spielerbild"] = p => string.IsNullOrEmpty(p.Avatar),
        ["Unvollständig"] = Incomplete
    };

    /// <summary>
    /// Always formats with "Team", so this text is used only for team sessions.
    /// </summary>
    private string EditorAction =>
        UiText.F(Session.Id is null ? "{0} anlegen" : Store.WorkspaceReadOnly ? "{0} ansehen" : "{0} bearbeiten", "Team");

    private string EditorTitle
    {
        get
        {
            // Once a team has a non-blank name, the title shows that name instead of the action
            // text.
            return Session.Kind == "team" && !string.IsNullOrWhiteSpace(team.Name)
                ? team.Name
                : UiText.F(Session.Id is null ? UiText.T("{0} anlegen") : Store.WorkspaceReadOnly ? UiText.T("{0} ansehen") : UiText.T("{0} bearbeiten"), Session.Kind switch { "team" => "Team", "pool" => UiText.T("Mappool"), "map" => "Map", _ => "Match" });
        }
    }

    private string EditorDescription =>
        (Session.Kind == "team" ? EditorAction + " · " : "") +
        (Store.WorkspaceReadOnly ? UiText.T("Daten dieses Workspaces ansehen.") : UiText.T("Pflichtfelder sind mit * gekennzeichnet. Änderungen bleiben bis zum Speichern in diesem Fenster."));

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
    /// Paths are compared case-insensitively.
    /// </summary>
    private bool CurrentWorkspace =>
        !disposed && string.Equals(Store.DataDirectory, workspaceDirectory, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Deep copy through a JSON round trip; only members that serialize are carried over.
    /// </summary>
    private static T Copy<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;

    protected override void OnInitialized()
    {
        // Captured before loading so later checks compare against the workspace this editor opened
        // in.
        workspaceDirectory = Store.DataDirectory;
        try
        {
            var current = Store.Load();
            competitionLibrary = current;
            teams = current.Teams;
            maps = current.Maps;
            pools = current.MapPools;
            if (Session.Kind == "pool")
            {
                originalPool = current.MapPools.Find(p => p.Id == Session.Id);
                // A non-null Id that is not found means the entry was deleted; the throw lands in
                // the catch below, leaving loaded false and no Changed handler.
                if (Session.Id is not null && originalPool is null) throw new InvalidDataException(UiText.T("Dieser Mappool existiert nicht mehr."));
                pool = originalPool is null ? new CastMapPool() : Copy(originalPool);
            }
            else if (Session.Kind == "map")
            {
                originalMap = current.Maps.Find(m => m.Id == Session.Id);
                if (Session.Id is not null && originalMap is null) throw new InvalidDataException(UiText.T("Diese Map existiert nicht mehr."));
                map = originalMap is null ? new CastMap() : Copy(originalMap);
            }
            else if (Session.Kind == "team")
            {
                originalTeam = current.Teams.Find(t => t.Id == Session.Id);
                if (Session.Id is not null && originalTeam is null) throw new InvalidDataException(UiText.T("Dieses Team existiert nicht mehr."));
                team = originalTeam is null ? new CastTeam() : Copy(originalTeam);
                originalRoster = current.Players.Where(p => p.TeamId == team.Id).ToList();
                roster = Copy(originalRoster);
                // Starts on the first player by name, or null for an empty roster.
                selectedPlayer = roster.OrderBy(p => p.Name).FirstOrDefault();
            }
            else
            {
                originalMatch = current.Matches.Find(m => m.Id == Session.Id);
                if (Session.Id is not null && originalMatch is null) throw new InvalidDataException(UiText.T("Dieses Match existiert nicht mehr."));
                // A new match takes competition, season and section from the session.
                match = originalMatch is null ? new CastMatch { MapResults = [], CompetitionId = Session.CompetitionId, SeasonId = Session.SeasonId, CompetitionSectionId = Session.ParentSectionId } : Copy(originalMatch);
                // A null MapResults list becomes empty only while no wins are recorded.
                if (match.MapResults is null && match.WinsA == 0 && match.WinsB == 0) match.MapResults = [];
                // Gives every map in MapIds without a veto a Pick entry, so each played map has a
                // decision.
                foreach (var id in match.MapIds.Where(id => !match.Vetos.Any(v => v.MapId == id))) match.Vetos.Add(new CastVeto { MapId = id, Type = DORVIDEX.Live.Contracts.MapDecisionKind.Pick });
            }
            loaded = true;
            // Subscribes only after a successful load.
            Store.Changed += LibraryChanged;
        }
        catch (InvalidDataException error) { message = error.Message; }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            message = UiText.T("Eintrag konnte nicht geladen werden. Bitte Fenster schließen und erneut öffnen.");
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focusPlayerPending || disposed)
        {
            return;
        }

        // The request is consumed even if the conditions below prevent focusing.
        focusPlayerPending = false;
        if (Session.Kind != "team" || !showRoster || selectedPlayer is null || busy || !CurrentWorkspace)
        {
            return;
        }

        try
        {
            // Errors from a lost connection or a disposed component are swallowed, because focus
            // is optional.
            await (focusPlayerName && !Store.WorkspaceReadOnly ? playerNameInput : playerHeading).FocusAsync();
        }
        catch (Microsoft.JSInterop.JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) when (disposed) { }
    }

    /// <summary>
    /// Store.Changed can fire outside the renderer, so the work runs through InvokeAsync; the
    /// returned task is discarded.
    /// </summary>
    private void LibraryChanged() => _ = InvokeAsync(() =>
    {
        if (!CurrentWorkspace)
        {
            // The workspace was switched, so running imports are cancelled and nothing is
            // reloaded.
            if (!disposed) lifetime.Cancel();
            return;
        }
        try
        {
            var current = Store.Load();
            // Runs before the library fields are replaced, using the freshly loaded data.
            RefreshResults(current);
            competitionLibrary = current;
            teams = current.Teams;
            maps = current.Maps;
            pools = current.MapPools;
            StateHasChanged();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            message = UiText.T("Teamliste konnte nicht aktualisiert werden.");
        }
    });

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        Store.Changed -= LibraryChanged;
        lifetime.Cancel();
        lifetime.Dispose();
    }
    /// <summary>
    /// Maps of the pool chosen for the match; empty while no pool is set or the pool is missing.
    /// </summary>
    private IReadOnlyList<CastMap> PoolMaps => maps.Where(m => pools.FirstOrDefault(p => p.Id == match.MapPoolId)?.MapIds.Contains(m.Id) == true).ToList();

    private IReadOnlyDictionary<string, Func<CastMap, bool>> PoolMapFilters => new Dictionary<string, Func<CastMap, bool>>
    {
        ["Ausgewählt"] = m => pool.MapIds.Contains(m.Id),
        ["Nicht ausgewählt"] = m => !pool.MapIds.Contains(m.Id)
    };

    private void TogglePoolMap(string id, bool selected)
    {
        if (Store.WorkspaceReadOnly || busy || !CurrentWorkspace) return;
        // Removing every occurrence first keeps each map at most once in the pool.
        pool.MapIds.RemoveAll(m => m == id);
        if (selected) pool.MapIds.Add(id);
        MarkDirty();
    }

    private void SelectPool(string id)
    {
        var next = pools.Find(p => p.Id == id);
        // The new pool must contain every played map and every vetoed map; otherwise the current
        // pool stays and a message is shown.
        if (next is null || match.MapIds.Concat(match.Vetos.Select(v => v.MapId)).Any(v => !next.MapIds.Contains(v)))
        {
            message = UiText.T("Der Pool muss alle bisherigen Spielmaps und Bans enthalten. Betroffene Entscheidungen zuerst zurücknehmen.");
            return;
        }
        match.MapPoolId = next.Id;
        message = null;
        MarkDirty();
    }

    private void RefreshResults(CastLibrary current)
    {
        // Only existing matches can have results saved elsewhere.
        if (Session.Kind != "match" || originalMatch is null) return;
        // Compares only results that carry data, so empty placeholders don't count as edits.
        static string Results(CastMatch m) => JsonSerializer.Serialize(m.MapResults?.Where(MatchResults.HasData).ToList() ?? []);
        var saved = current.Matches.Find(m => m.Id == originalMatch.Id);
        if (saved is null) return;
        // Copies the baseline with the saved results to check whether anything besides results
        // changed in storage.
        var comparable = Copy(originalMatch);
        comparable.MapResults = saved.MapResults;
        if (JsonSerializer.Serialize(comparable) != JsonSerializer.Serialize(saved)) return;
        // Results edited in this window win, so saved results are taken only while the local ones
        // are unchanged.
        if (Results(match) != Results(originalMatch)) return;
        match.MapResults = saved.MapResults is null ? null : Copy(saved.MapResults);
        // The saved match becomes the new baseline, so Save compares against what is now in
        // storage.
        originalMatch = Copy(saved);
    }
    private string? Preview(string? url) => images.Read(Store, url);

    private async Task Import(InputFileChangeEventArgs e, Action<string> assign)
    {
        if (busy || !CurrentWorkspace)
        {
            return;
        }
        // Workspace and token are captured before the awaits so a workspace switch during the
        // upload is detected.
        var workspace = workspaceDirectory;
        var cancel = lifetime.Token;
        busy = true;
        try
        {
            // Reads at most 4 MB; a larger file fails with an IOException and shows the message
            // below.
            await using var source = e.File.OpenReadStream(4 * 1024 * 1024, cancel);
            using var bytes = new MemoryStream();
            await source.CopyToAsync(bytes, cancel);
            // Checked again after each await, because the workspace may have changed or the editor
            // closed meanwhile.
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            var copied = Store.ImportImage(bytes.ToArray(), false, workspace);
            if (!CurrentWorkspace || cancel.IsCancellationRequested) return;
            assign(copied);
            MarkDirty();
            message = null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            if (CurrentWorkspace) message = UiText.T("Bitte PNG/JPEG mit höchstens 4 MB wählen.");
        }
        finally { if (!disposed) busy = false; }
    }

    private void MarkDirty()
    {
        // Read-only or switched workspaces never mark the session dirty.
        if (CurrentWorkspace && !Store.WorkspaceReadOnly)
        {
            Session.Dirty = true;
        }
    }

    private void Save()
    {
        if (busy || !CurrentWorkspace || Store.WorkspaceReadOnly) return;
        try
        {
            if (Session.Kind == "team")
            {
                Store.SaveTeam(originalTeam, originalRoster, team, roster);
            }
            else if (Session.Kind == "map")
            {
                Store.SaveMap(originalMap, map);
            }
            else if (Session.Kind == "pool")
            {
                Store.SaveMapPool(originalPool, pool);
            }
            else
            {
                // A match is saved only with a map pool.
                if (match.MapPoolId is null) throw new InvalidDataException(UiText.T("Bitte einen Mappool wählen."));
                Store.SaveMatch(originalMatch, match, competitionLibrary);
            }
            // Cleared before Close so closing does not treat the saved changes as unsaved.
            Session.Dirty = false;
            Session.Close();
        }
        catch (InvalidDataException error) { message = error.Message; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The edits stay in memory, so the user can retry.
            message = UiText.T("Speichern fehlgeschlagen. Die Änderungen bleiben in diesem Fenster erhalten.");
        }
    }
}
