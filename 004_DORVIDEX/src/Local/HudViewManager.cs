using Microsoft.AspNetCore.Http.HttpResults;
using DORVIDEX.Live.Client;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

public sealed record HudViewSelection(string Id, string Version, string Route);

// A HUD-owned view is intentionally not a desktop overlay. This class is the
// single transition for selecting that view: workspace state is updated only
// after the exact requested HUD/version/route has been installed or opened.
public sealed class HudViewManager(
    HudPackageStore packages,
    HudViewStore views,
    CastLibraryStore library,
    HudOverlayOutput output,
    LocalSettings settings)
{
    // Install/idling, opening/closing, and exact package selection share output.
    // Serialize those complete transitions so no caller can mistake an unrelated
    // non-null overlay target for the one it requested.
    private readonly SemaphoreSlim operations = new(1, 1);
    public string WorkspaceDirectory => library.DataDirectory;
    // The directory guard prevents a delayed call from crossing into another
    // signed-in profile.
    public Task<HudOverlayTarget> OpenAsync(
        string id, string route, CancellationToken token = default,
        string? expectedWorkspaceDirectory = null,
        string? expectedVersion = null,
        bool requireManagedViews = false) =>
        ApplyAsync(
            id, route, token, expectedWorkspaceDirectory, expectedVersion,
            requireManagedViews, openOverlay: true);
    public Task SelectViewAsync(
        string id, string version, string route, string expectedWorkspaceDirectory,
        CancellationToken token = default) =>
        ApplyAsync(
            id, route, token, expectedWorkspaceDirectory, version,
            requireManagedViews: true, openOverlay: false);
    private async Task<HudOverlayTarget> ApplyAsync(
        string id, string route, CancellationToken token,
        string? expectedWorkspaceDirectory, string? expectedVersion,
        bool requireManagedViews, bool openOverlay)
    {
        // The directory is fixed before waiting, so a delayed call still checks against the
        // workspace that was active when it was made.
        var directory = expectedWorkspaceDirectory ?? library.DataDirectory;
        // Bind every overlay request to one explicit output generation;
        // closing or disabling the overlay advances it and makes stale deferred
        // work a clean cancellation.
        var requestGeneration = output.RequestGeneration;
        await operations.WaitAsync(token);
        // Every path below releases the semaphore in the finally block, including cancellations
        // and validation failures.
        try
        {
            HudOverlayTarget Matching() =>
                library.InWorkspace(directory, () =>
                {
                    token.ThrowIfCancellationRequested();
                    // Revalidate after waiting: the output may have been
                    // retired in the meantime.
                    if (requestGeneration != output.RequestGeneration)
                    {
                        throw new OperationCanceledException(
                            "Overlay-Öffnen wurde abgebrochen.");
                    }
                    // SingleOrDefault throws if more than one latest entry has this id, instead of
                    // picking one of them.
                    var installed = packages.ListLatest().SingleOrDefault(p =>
                        p.Manifest.Id == id) ?? throw new InvalidDataException(
                            UiText.T("Das gewählte HUD ist nicht installiert."));
                    if (expectedVersion is not null &&
                        installed.Manifest.Version != expectedVersion)
                    {
                        throw new InvalidDataException(
                            UiText.T("Das gewählte HUD ist nicht installiert."));
                    }
                    views.ValidateSelection(id, installed.Manifest.Version, route);
                    if (requireManagedViews && installed.Manifest.Runtime == "lhm")
                    {
                        throw new InvalidDataException(
                            UiText.T("Dieses HUD bietet keine fernsteuerbare dorviDex-Ansicht an."));
                    }
                    // For runtime "lhm" the route is ignored and the package's latest path is
                    // served; for other runtimes the route is appended to the package path.
                    var localPath = installed.Manifest.Runtime == "lhm"
                        ? installed.LatestUrlPath
                        : installed.UrlPath + route;
                    return new HudOverlayTarget(
                        id, installed.Manifest.Version, route,
                        new Uri(settings.BaseUrl + localPath));
                });
            HudOverlayTarget? Current()
            {
                var target = Matching();
                var overlaySibling = MatchingOverlay(target);
                // Checks the same HUD, version and route before returning early, without writing
                // state.
                var selected = views.Active;
                if (selected is not null && selected.Id == id &&
                    selected.Version == target.Version &&
                    selected.Route == route)
                {
                    // The requested view is already selected; keep it when no
                    // other overlay of this HUD is visible.
                    if (overlaySibling is null ||
                        overlaySibling.AbsolutePath == target.Address.AbsolutePath ||
                        overlaySibling.AbsolutePath ==
                            string.Concat("/huds/", id, "/", route))
                    {
                        return target;
                    }
                }
                // Another overlay of this HUD is still visible; the requested
                // route has to go through the output below.
                if (overlaySibling is not null) return null;
                // No overlay of this HUD is running, so the selection is recorded directly without
                // opening output.
                views.SetConfirmed(id, target.Version, route, directory);
                return target;
            }

            HudOverlayTarget Selected()
            {
                var target = Matching();
                // When only selecting, the output must still show this HUD; if it switched
                // elsewhere, this throws instead of opening a new overlay.
                if (!openOverlay && MatchingOverlay(target) is null)
                    throw new InvalidDataException(
                        UiText.T("Die Desktop-Ausgabe wurde inzwischen geändert."));
                return target;
            }

            // Keep an existing live screen when it already shows the selected
            // HUD instead of replacing it on every switch.
            if (!openOverlay)
            {
                var current = library.InWorkspace<HudOverlayTarget?>(directory, Current);
                if (current is not null) return current;
            }
            // Validates once before opening, so a bad request fails before output.OpenAsync is
            // touched; the same check runs again inside OpenAsync.
            Selected();
            var target = await output.OpenAsync(Selected, token);
            library.InWorkspace<bool>(directory, () =>
            {
                // The returned target is rechecked against the installed package and the live
                // output, because OpenAsync may return something other than the request.
                var installed = views.ValidateSelection(target.Id, target.Version, target.Route);
                var localPath = installed.Manifest.Runtime == "lhm"
                    ? installed.LatestUrlPath
                    : installed.UrlPath + target.Route;
                var address = new Uri(settings.BaseUrl + localPath);
                // Every field must match the request and the output must be running at exactly
                // this address; otherwise nothing is persisted.
                if (target.Id != id || target.Route != route ||
                    (expectedVersion is not null && target.Version != expectedVersion) ||
                    target.Address != address ||
                    output.Status is not { Running: true, Address: { } live } ||
                    live != target.Address)
                {
                    throw new InvalidDataException(
                        UiText.T("Die gewünschte Desktop-Ausgabe ist nicht geöffnet."));
                }
                // Only the authoritative OpenAsync result is persisted.
                views.SetConfirmed(
                    target.Id, target.Version, target.Route, directory);
                return true;
            });
            return target;
        }
        finally { operations.Release(); }
    }

    // The running overlay belongs to the target HUD when it is served from the
    // same authority and its path lies under the HUD's route or package path.
    private Uri? MatchingOverlay(HudOverlayTarget target)
    {
        var status = output.Status;
        if (status is not { Running: true, Address: { } live } ||
            live.GetLeftPart(UriPartial.Authority) !=
                target.Address.GetLeftPart(UriPartial.Authority))
        {
            return null;
        }
        // A trailing slash is added so "/huds/ab" does not match id "a", while "/huds/a" still
        // matches "/huds/a/".
        var path = live.AbsolutePath.TrimEnd('/') + "/";
        return path.StartsWith($"/huds/{target.Id}/", StringComparison.Ordinal) ||
            path.StartsWith(
                $"/hud-packages/{target.Id}/{target.Version}/",
                StringComparison.Ordinal)
            ? live : null;
    }
}
