/*
 * Shows the teams and players of the one match that a playercam-preparation editor session
 * targets, and reloads them whenever the library store signals a change. Each reload checks that
 * the session still belongs to the store's current workspace and that its match is not the active
 * one. When that check fails, the session is closed for good.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;

namespace DORVIDEX.Maui.Components;

public partial class MatchPlayercamPreparation : DORVIDEX.Localization.LocalizedComponent, IDisposable
{
    [Parameter][EditorRequired]
    public CastEditorSession Session { get; set; } = null!;

    [Inject]
    private CastLibraryStore Store { get; set; } = null!;

    private CastPlayer[] players = Array.Empty<CastPlayer>();
    private CastTeam[] teams = Array.Empty<CastTeam>();
    private CastMatch? match;
    /// <summary>
    /// Set once the session is closed or the component is disposed, after which Changed and Reload
    /// do nothing.
    /// </summary>
    private bool closed;

    protected override void OnInitialized()
    {
        Store.Changed += Changed;
        Reload();
    }

    private void Changed()
    {
        if (closed)
        {
            return;
        }

        // The reload and rerender are dispatched through InvokeAsync so that they run on the
        // component's dispatcher.
        _ = InvokeAsync(() =>
        {
            Reload();
            StateHasChanged();
        });
    }

    private void Reload()
    {
        if (closed || Session.IsClosed)
        {
            return;
        }

        try
        {
            // The store loads the library only if the session kind, workspace revision and data
            // directory (compared ignoring case) all match the store. Otherwise the result is
            // null.
            var library = Store.InCurrentWorkspace(() =>
                Session.Kind == "playercam-preparation" &&
                Session.WorkspaceRevision == Store.WorkspaceRevision &&
                string.Equals(Session.WorkspaceDirectory, Store.DataDirectory, StringComparison.OrdinalIgnoreCase)
                    ? Store.Load()
                    : null);
            if (library is not null && Session.MatchId != library.ActiveMatchId)
            {
                var target = library.Matches.Find(candidate => candidate.Id == Session.MatchId);
                if (target is not null)
                {
                    match = target;
                    // The team order follows the match, with TeamA first and TeamB second.
                    teams = new[] { target.TeamA, target.TeamB }
                        .Select(id => library.Teams.First(team => team.Id == id))
                        .ToArray();
                    players = library.Players.Where(player =>
                        player.TeamId == target.TeamA || player.TeamId == target.TeamB).ToArray();
                    return;
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or System.Text.Json.JsonException or
                InvalidDataException or UnauthorizedAccessException)
        {
            // A failed read only clears the match and leaves the session open, so a later change
            // notification can retry.
            match = null;
            return;
        }

        // This is reached when there is no library, the match is now the active one, or the match
        // is no longer listed.
        closed = true;
        Session.Close();
    }

    public void Dispose()
    {
        closed = true;
        Store.Changed -= Changed;
    }
}
