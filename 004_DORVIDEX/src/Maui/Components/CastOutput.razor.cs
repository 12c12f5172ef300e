/*
 * A Blazor component that lets the user pick an installed HUD package and one of its views, and
 * open or close a desktop overlay showing it, or start the local runtime while it has no snapshot.
 * RefreshPackages rebuilds the package list and the selection when parameters are set, on an
 * explicit Refresh and after each action. Run lets only one async action go at a time through the
 * busy flag and records the progress label, message and failure for rendering. Overlay status
 * events cause a re-render, and Summary condenses the state into an OutputSummary for
 * ChildContent.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class CastOutput : LocalizedComponent, IDisposable
{
    [Parameter] public RenderFragment<OutputSummary>? ChildContent { get; set; }
    [Parameter] public EventCallback OpenHuds { get; set; }
    [Parameter] public EventCallback OpenConnections { get; set; }
    [Parameter] public EventCallback OpenLauncher { get; set; }
    [Inject] private DesktopOverlay Overlay { get; set; } = null!;
    [Inject] private CastEditorWindows Editors { get; set; } = null!;
    [Inject] private LocalRuntime Runtime { get; set; } = null!;
    private IReadOnlyList<InstalledHud> packages = [];
    private string? selectedId;
    private string progress = "";
    /// <summary>
    /// A null selectedView means no view was resolved, while an empty string stands for the default
    /// view.
    /// </summary>
    private string? message, selectedView;
    /// <summary>
    /// Incremented at the start of every Run.
    /// </summary>
    private long revision;
    private bool busy, failed, disposed;

    private bool Ready => Runtime.Snapshot is not null;
    private InstalledHud? Selected => packages.FirstOrDefault(p => p.Manifest.Id == selectedId);

    private OutputSummary Summary
    {
        get
        {
            var package = Selected;
            // An empty route maps to the localized default-view label; otherwise the name of the
            // subview whose Route matches is used, or null if none matches.
            string? viewName = selectedView == ""
                ? UiText.T("Standardansicht")
                : package?.Manifest.Subviews.FirstOrDefault(v => v.Route == selectedView)?.Name;
            var overlayAddress = Overlay.Running ? Overlay.Address : null;
            var overlayHud = overlayAddress is null || !Ready
                || overlayAddress.GetLeftPart(UriPartial.Authority) != Runtime.Settings.BaseUrl.TrimEnd('/')
                ? null
                : packages.FirstOrDefault(p => overlayAddress.AbsolutePath.StartsWith("/" + p.LatestUrlPath, StringComparison.Ordinal)
                    || overlayAddress.AbsolutePath.StartsWith("/hud-packages/" + p.Manifest.Id + "/", StringComparison.Ordinal))?.Manifest.Name;
            return new(package?.Manifest.Name, package is null ? null : viewName, Overlay.Running, overlayHud);
        }
    }

    protected override void OnInitialized()
    {
        Overlay.StatusChanged += OverlayChanged;
    }

    protected override void OnParametersSet() => RefreshPackages();

    public void Refresh()
    {
        if (!disposed)
        {
            RefreshPackages();
            StateHasChanged();
        }
    }

    private void RefreshPackages()
    {
        packages = Ready ? Runtime.HudPackages.ListForManagement() : [];
        // The current selection is kept if it is still listed; otherwise the runtime's active HUD
        // is preferred, then the first package, and the selection becomes null when the list is
        // empty.
        if (packages.All(p => p.Manifest.Id != selectedId))
        {
            var active = Ready ? Runtime.HudViews.Active : null;
            selectedId = packages.FirstOrDefault(p => p.Manifest.Id == active?.Id)?.Manifest.Id ?? packages.FirstOrDefault()?.Manifest.Id;
        }
        // The view is reset on every refresh and read back from the runtime for this id and
        // version; an InvalidDataException leaves it null.
        selectedView = null;
        var package = Selected;
        if (package is not null && CanOpen(package))
        {
            try { selectedView = Runtime.HudViews.View(package.Manifest.Id, package.Manifest.Version).Route; }
            catch (InvalidDataException) { }
        }
    }

    private void SelectHud(ChangeEventArgs e)
    {
        selectedId = e.Value?.ToString();
        RefreshPackages();
    }

    private Task SelectViewAsync(InstalledHud package, string route, string workspaceDirectory)
    {
        // Ignores a package that is no longer the selected one, so a stale UI event cannot switch
        // another HUD.
        if (Selected?.Manifest.Id != package.Manifest.Id || !MayOpen(package)) return Task.CompletedTask;
        return Run(UiText.T("HUD-Ansicht wird gewechselt …"), () =>
            Runtime.HudManager.SelectViewAsync(package.Manifest.Id, package.Manifest.Version, route, workspaceDirectory, default),
            null, UiText.T("Die HUD-Ansicht konnte nicht gewechselt werden."));
    }

    private bool CanOpen(InstalledHud hud)
        => Ready && Runtime.HudPackages.MayStart(hud.Manifest.Id, hud.Manifest.Version);

    /// <summary>
    /// Besides MayStart, this requires the exact id and version to appear in List(), not only in
    /// the management list that feeds the picker.
    /// </summary>
    private bool MayOpen(InstalledHud hud)
        => CanOpen(hud) && Runtime.HudPackages.List().Any(p => p.Manifest.Id == hud.Manifest.Id && p.Manifest.Version == hud.Manifest.Version);

    /// <summary>
    /// The path is the package path concatenated with selectedView, so a null view compares against
    /// the bare package path.
    /// </summary>
    private bool SelectedOverlay => Overlay.Running && Selected is { } package && Overlay.Address is { } address
        && (address.AbsolutePath == "/" + package.LatestUrlPath + selectedView
            || address.AbsolutePath == "/" + package.UrlPath + selectedView);

    /// <summary>
    /// The event may fire off the renderer's context, so the re-render is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OverlayChanged(string status) => _ = InvokeAsync(StateHasChanged);

    private async Task Run(string label, Func<Task> action, string? success, string failure)
    {
        // A call made while another action runs is dropped and its task completes at once.
        if (busy) return;
        busy = true;
        failed = false;
        message = null;
        progress = label;
        revision++;
        try
        {
            await action();
            message = success;
        }
        catch (Exception)
        {
            failed = true;
            message = failure;
        }
        finally
        {
            busy = false;
            // The package list is re-read after every action because the runtime state may have
            // changed, but not once the component is disposed.
            if (!disposed) RefreshPackages();
        }
    }

    private Task Prepare() => Run(UiText.T("Lokale Ausgabe wird vorbereitet …"), () => Runtime.StartAsync(),
        UiText.T("Lokaler Dienst bereit."), UiText.T("Der lokale Dienst konnte nicht gestartet werden. Bitte Verbindungen prüfen."));

    private Task StartOverlay()
    {
        var package = Selected;
        if (package is null || !MayOpen(package)) return Task.CompletedTask;
        // A null view is sent as the empty default route.
        string route = selectedView ?? "";
        return Run(UiText.T("Overlay wird geöffnet …"), () => Runtime.HudManager.OpenAsync(package.Manifest.Id, route,
            expectedVersion: package.Manifest.Version), UiText.T("Overlay geöffnet. CS2 im randlosen Fenstermodus verwenden."),
            UiText.T("Das Overlay konnte nicht geöffnet werden. Bitte Verbindungen und WebView2 prüfen."));
    }

    private Task StopOverlay() => Run(UiText.T("Overlay wird geschlossen …"), () => Overlay.StopAsync(),
        UiText.T("Overlay geschlossen."), UiText.T("Das Overlay konnte nicht vollständig geschlossen werden."));

    public void Dispose()
    {
        // Set before unhooking so that a Run still in flight skips its refresh.
        disposed = true;
        Overlay.StatusChanged -= OverlayChanged;
    }

    /// <summary>
    /// View is null whenever no HUD is selected.
    /// </summary>
    public readonly record struct OutputSummary(string? Hud, string? View, bool OverlayOpen, string? OverlayHud);
}
