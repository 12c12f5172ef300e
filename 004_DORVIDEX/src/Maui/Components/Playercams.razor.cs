/*
 * Renders a team roster of player cameras with a second area for delay and OBS output, and can
 * open a camera preview for a player. On initialization it creates a PlayercamRosterSession that
 * holds the camera data and actions. Each parameter change passes the match, players, teams,
 * visibility and preparation data into that session. The session's Changed event triggers
 * re-rendering on the renderer's context. Disposing unsubscribes from the event and then disposes
 * the session.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Components;

namespace DORVIDEX.Maui.Components;

/// <summary>Kaderzeilen mit Delay-Einstellung und OBS-Slotquelle.</summary>
public partial class Playercams : LocalizedComponent, IDisposable
{
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;
    [Inject] private CastLibraryStore Store { get; set; } = null!;
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudSession Session { get; set; } = null!;
    [Parameter][EditorRequired] public string MatchId { get; set; } = "";
    [Parameter][EditorRequired] public CastPlayer[] Players { get; set; } = [];
    [Parameter] public CastTeam[] Teams { get; set; } = [];
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public string? PreparationWorkspace { get; set; }
    [Parameter] public long? PreparationRevision { get; set; }
    bool Preparing => PreparationWorkspace != null;
    protected PlayercamRosterSession Management { get; private set; } = null!;
    [Parameter] public RenderFragment? RosterFooter { get; set; }
    [Parameter] public EventCallback OpenCameraSettings { get; set; }
    private static readonly (string Id, string Label)[] Areas = [("roster", "Kader"), ("output", "Delay & OBS")];
    private static readonly int[] ObsSlots = [1, 2, 3, 4, 5, 6, 7, 8, 9, 0];
    private string area = "roster";
    private int obsSlot = 1;
    /// <summary>
    /// Formats with the invariant culture so the text does not depend on the user's locale, and
    /// shows "0" while no playback is loaded.
    /// </summary>
    string DelayInput => Management.Playback?.DelaySeconds.ToString(CultureInfo.InvariantCulture) ?? "0";
    private bool delayError;
    private bool disposed;
    private string? previewError;
    private long previewRevision;
    private long previousMessageRevision;

    void SelectArea(string id)
    {
        // Ignores unknown ids and re-selecting the current area. A switch clears the delay error
        // and cancels any pending revocation, so it does not carry over into the other area.
        if (area == id || !Areas.Any(item => item.Id == id)) return;
        area = id;
        delayError = false;
        if (Management.PendingRevocation != null) Management.CancelRevoke();
    }

    /// <summary>
    /// Largest team size plus one or two extra rows, coaches included. Example: teams of 5 and 3
    /// with CanRead give 5 + 2 = 7. With no teams, DefaultIfEmpty yields 0, and Math.Max raises it
    /// to 1.
    /// </summary>
    int RosterRows => Math.Max(1, Teams.Select(team => Players.Count(player => player.TeamId == team.Id)).DefaultIfEmpty().Max()) + (Management.CanRead ? 2 : 1);

    /// <summary>
    /// Maps each chosen source to the first non-coach player in Players order who selected it;
    /// TryAdd keeps that first owner on duplicates. "none" and "browser" are left out because they
    /// do not claim a source.
    /// </summary>
    IReadOnlyDictionary<string, CastPlayer> GetSourceOwners(PlayercamRosterSources sources)
    {
        var owners = new Dictionary<string, CastPlayer>(StringComparer.Ordinal);
        foreach (var player in Players.Where(player => !player.IsCoach))
        {
            var choice = PlayercamRosterSession.SourceChoice(sources.Selection(player.SteamId));
            if (choice is not ("none" or "browser")) owners.TryAdd(choice, player);
        }
        return owners;
    }

    /// <summary>
    /// Unexpired cameras whose SteamId matches no player in the current roster.
    /// </summary>
    CloudPlayercam[] Orphaned => [.. Management.Cameras.Where(camera => camera.ExpiresAt > DateTimeOffset.UtcNow
        && Players.All(player => player.SteamId != camera.SteamId))];

    /// <summary>
    /// Protected and virtual, so a derived component can replace the clipboard write that the
    /// session uses.
    /// </summary>
    protected virtual Task CopyTextAsync(string text) => Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(text);

    protected override void OnInitialized()
    {
        Management = new(Session, Sync, Store, Runtime, CopyTextAsync);
        Management.Changed += Changed;
    }

    protected override async Task OnParametersSetAsync()
    {
        await Management.SetContextAsync(MatchId, Players, Teams, Visible, Preparing,
            PreparationWorkspace, PreparationRevision);
        if (!Visible)
        {
            previewError = null;
            area = "roster";
            delayError = false;
        }
    }

    void Changed()
    {
        if (disposed) return;
        // Changed may be raised off the renderer's context, so InvokeAsync marshals the work onto
        // it. disposed is checked again because disposal can happen before the queued work runs.
        _ = InvokeAsync(() =>
        {
            if (disposed) return;
            // A preview error is cleared only when the session's message revision moves, so a
            // newer session message replaces it.
            if (previousMessageRevision != Management.MessageRevision)
            {
                previousMessageRevision = Management.MessageRevision;
                previewError = null;
            }
            StateHasChanged();
        });
    }

    Task SetDelay(string input)
    {
        // Accepts integers 0 to 600 inclusive. "-1", "601" or "abc" set the error flag and skip
        // the session call.
        delayError = !int.TryParse(input, out var value) || value is < 0 or > 600;
        return delayError ? Task.CompletedTask : Management.SetDelayAsync(value);
    }

    void OpenPlayerPreview(CastPlayer player)
    {
        if (Preparing) return;
        previewError = null;
        try
        {
            // Each failed precondition throws InvalidOperationException, so one catch block
            // handles it together with I/O and access errors.
            if (Store.Load().ActiveMatchId != MatchId) throw new InvalidOperationException();
            var source = Management.SelectedSourceId(player.SteamId);
            if (source is not { } viewerId || Runtime.Playercams?.HasViewerAccess(viewerId) != true)
                throw new InvalidOperationException();
            Editors.Open("playercam", viewerId.ToString("N"), null, null, null, Store.DataDirectory, MatchId);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            previewError = UiText.T("Die Kameravorschau ist gerade nicht verfügbar. Prüfe den lokalen Dienst und versuche es erneut.");
            // Incremented on every failure, so a repeat of the same message still counts as a new
            // error.
            previewRevision++;
        }
    }

    public void Dispose()
    {
        // Guards against a second Dispose unsubscribing and disposing the session twice.
        if (disposed) return;
        disposed = true;
        Management.Changed -= Changed;
        Management.Dispose();
    }
}
