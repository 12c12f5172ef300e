/*
 * Lets the user choose a camera source preset for each cast player and manage player-camera preset
 * links, using the local camera settings context only while the local runtime is running.
 * OnInitializedAsync subscribes to runtime, cloud, sync and store events, and each handler goes
 * back through InvokeAsync before it reloads state and re-renders. LoadPresets rebuilds the
 * PlayercamPresetActions model when the workspace scope changes or the model is no longer usable.
 * Otherwise it refreshes only when forced or when the online state changes. A 30-second timer
 * forces refreshes until Dispose cancels the lifetime token and removes every subscription.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.JSInterop;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public partial class PlayerCameraPreparation : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Only BindContext replaces this; it is null unless the local service is running and exposes
    /// camera inputs.
    /// </summary>
    private CameraSettingsContext? context;
    private bool saving;
    private bool disposed;
    private bool failed;
    /// <summary>
    /// The Cloud.Online value from the last load, so a change in connectivity triggers a refresh
    /// even when the load is not forced.
    /// </summary>
    private bool online;
    private string? message;
    private PlayercamPresetActions? links;
    private ElementReference editFocus;
    /// <summary>
    /// focusEdit and focusTrigger are one-shot focus requests that OnAfterRenderAsync uses and then
    /// clears.
    /// </summary>
    private bool focusEdit;
    private string? focusTrigger;
    private LocalCameraSelection[] sourceOptions = [];
    private static readonly string[] SourceKinds = ["usb", "ndi", "network"];
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Trigger elements keyed by player SteamId; the map is cleared whenever the links model is
    /// replaced.
    /// </summary>
    private readonly Dictionary<string, ElementReference> triggers = [];

    [Parameter, EditorRequired]
    public CastLibrary Library { get; set; }

    [Inject]
    private CastLibraryStore Store { get; set; }

    [Inject]
    private WorkspaceSync Sync { get; set; }

    [Inject]
    private CloudSession Cloud { get; set; }

    [Inject]
    private LocalRuntime Runtime { get; set; }

    // Kept as a per-instance seam for the one production clipboard operation.
    protected virtual Task CopyTextAsync(string text) => Clipboard.Default.SetTextAsync(text);

    private void BeginCreate(PlayercamPresetActions model, string steamId)
    {
        // Ignores actions coming from a model that has since been replaced.
        if (!ReferenceEquals(model, links)) return;
        model.BeginCreate(steamId);
        // Focus moves to the edit field only if the model really entered the creating state for
        // this player.
        focusEdit = links.Creating && links.Player == steamId;
    }

    private void BeginRevoke(PlayercamPresetActions model, string steamId, Guid id)
    {
        if (!ReferenceEquals(model, links)) return;
        model.BeginRevoke(steamId, id);
        focusEdit = links.Confirming(steamId, id);
    }

    private void Cancel(PlayercamPresetActions model, string steamId)
    {
        // Cancelling is ignored while the model is busy; afterwards focus returns to the player's
        // trigger element.
        if (!ReferenceEquals(model, links) || model.Busy) return;
        model.Cancel();
        focusTrigger = steamId;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // A request to focus the edit field takes precedence over a request to focus a trigger.
        ElementReference? focus = focusEdit ? editFocus
            : focusTrigger is not null && triggers.TryGetValue(focusTrigger, out var trigger) ? trigger
            : null;
        // Both requests are cleared before awaiting, so a later render does not focus the element
        // again.
        focusEdit = false;
        focusTrigger = null;
        if (focus is not { } target) return;
        try { await target.FocusAsync(); } catch (JSException) { }
    }

    private string Team(CastPlayer player) =>
        Library.Teams.Find(item => item.Id == player.TeamId)?.Name ?? UiText.T("Ohne Team");

    private string Search(CastPlayer player) =>
        $"{player.Name} {player.SteamId} {Team(player)}";

    private LocalCameraSelection[] Catalog(LocalCameraSourceService service)
    {
        var saved = PlayercamRosterSession.SavedChoices(service);
        // The cached array is replaced only when the saved choices differ element by element.
        if (!sourceOptions.SequenceEqual(saved)) sourceOptions = saved;
        return sourceOptions;
    }

    private static string SourceGroup(string kind) => kind switch
    {
        "usb" => UiText.T("USB-Kameras"),
        "ndi" => UiText.T("NDI-Quellen"),
        _ => UiText.T("Netzwerkkameras")
    };

    protected override async Task OnInitializedAsync()
    {
        BindContext();
        Runtime.Changed += Changed;
        Cloud.MetadataChanged += MembershipChanged;
        Sync.Changed += MembershipChanged;
        Store.Changed += LibraryChanged;
        Store.PlayercamPresetsChanged += PresetsChanged;
        // Started without awaiting; the loop runs until the lifetime token is cancelled.
        PollPresets(lifetime.Token);
        await LoadPresets();
    }

    private async Task LoadPresets(bool force = false)
    {
        if (disposed) return;
        var scope = WorkspacePlayercamPresets.Capture(Cloud, Sync, Store);
        // The old model is invalidated and disposed before a new one is created, or before links
        // becomes null when there is no scope.
        if (links?.Scope != scope || links?.Usable == false)
        {
            links?.InvalidateContext();
            links?.Dispose();
            links = scope is null ? null :
                new PlayercamPresetActions(scope, Cloud, Sync, Store, CopyTextAsync);
            triggers.Clear();
        }
        else if (!force && online == Cloud.Online)
        {
            return;
        }
        // Reached when the model was rebuilt, the load is forced, or Cloud.Online changed.
        online = Cloud.Online;
        if (online && links is not null) await links.Refresh(lifetime.Token);
    }

    private void LibraryChanged()
    {
        var model = links;
        model?.InvalidateContext();
        // A library change triggers a rebuild only if invalidation left the model unusable.
        if (model is not null && !model.Usable) RefreshPresets(false);
    }

    private void MembershipChanged()
    {
        links?.InvalidateContext();
        RefreshPresets(false);
    }

    private void PresetsChanged(string directory, Guid? removed)
    {
        if (disposed) return;
        var model = links;
        // Notifications for other workspace directories are ignored.
        if (model is null || model.Scope.Directory != directory) return;
        _ = InvokeAsync(async () =>
        {
            // Checked again on the dispatcher, because links may have been replaced before this
            // callback ran.
            if (disposed || !ReferenceEquals(links, model)) return;
            // The removal is shown immediately, before the forced reload finishes.
            if (removed is { } id) model.Removed(id);
            StateHasChanged();
            await LoadPresets(true);
            if (!disposed) StateHasChanged();
        });
    }

    private void RefreshPresets(bool force)
    {
        if (disposed) return;
        _ = InvokeAsync(async () =>
        {
            await LoadPresets(force);
            if (!disposed) StateHasChanged();
        });
    }

    private async Task PollPresets(CancellationToken cancel)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            // The loop ends on cancellation, and the exception is swallowed only when this token
            // caused it.
            while (await timer.WaitForNextTickAsync(cancel))
                await InvokeAsync(async () =>
                {
                    await LoadPresets(true);
                    if (!disposed) StateHasChanged();
                });
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { }
    }

    private void BindContext()
    {
        var scope = Runtime.ServiceStatus.State == LocalServiceState.Running
            ? Runtime.CameraInputs?.GetSettingsContext() : null;
        // When the context changes, the Changed subscription moves from the old service to the new
        // one, and the message and saving flag are reset.
        if (context == scope) return;
        if (context is not null) context.Service.Changed -= Changed;
        context = scope;
        if (context is not null) context.Service.Changed += Changed;
        message = null;
        saving = false;
    }

    private void Changed()
    {
        if (disposed) return;
        _ = InvokeAsync(() =>
        {
            if (disposed) return;
            BindContext();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Used before and after each await so that results for a scope that was disposed, replaced or
    /// stopped are discarded.
    /// </summary>
    private bool Current(CameraSettingsContext scope) =>
        !disposed && context == scope &&
        ReferenceEquals(scope.Service, Runtime.CameraInputs) &&
        Runtime.ServiceStatus.State == LocalServiceState.Running && scope.Service.IsCurrent(scope);

    private async Task Choose(
        CameraSettingsContext scope, CastPlayer player, string key,
        IReadOnlyList<LocalCameraSelection> catalog)
    {
        // Allows only one save at a time.
        if (saving || !Current(scope)) return;
        // "none" and "browser" build a selection directly; any other key must match a catalog
        // entry, and an unknown key is ignored.
        var selection = key is "none" or "browser" ? new(key, null, null) :
            catalog.FirstOrDefault(item => PlayercamRosterSession.SourceChoice(item) == key);
        if (selection is null) return;
        // saving is reset only if the scope is still current; BindContext already resets it when
        // it replaces the context.
        saving = true;
        try
        {
            await scope.Service.SetPlayerPresetAsync(scope, player.SteamId, selection);
            if (Current(scope))
            {
                // Choosing a non-browser source cancels any pending link creation for the same
                // player.
                if (selection.Kind != "browser" && links?.Creating == true &&
                    links.Player == player.SteamId) links.Cancel();
                message = UiText.F("Kameravorgabe für {0} gespeichert.", player.Name);
                failed = false;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Configuration failures show their reason-specific text, and other errors show a
            // generic text; both are shown only if the scope is still current.
            if (Current(scope))
            {
                (message, failed) = exception is LocalCameraConfigurationException configured ?
                    (CameraSourceMessages.CameraInputMessage(configured.Reason), true) :
                    (UiText.T("Die Kameravorgabe konnte nicht gespeichert werden."), true);
            }
        }
        finally { if (Current(scope)) saving = false; }
    }

    public void Dispose()
    {
        // Set first so that callbacks already queued return without doing any work.
        disposed = true;
        Runtime.Changed -= Changed;
        Cloud.MetadataChanged -= MembershipChanged;
        Sync.Changed -= MembershipChanged;
        Store.Changed -= LibraryChanged;
        Store.PlayercamPresetsChanged -= PresetsChanged;
        links?.Dispose();
        // Cancellation stops PollPresets and any Refresh that is in progress.
        lifetime.Cancel();
        lifetime.Dispose();
        if (context is not null) context.Service.Changed -= Changed;
    }
}
