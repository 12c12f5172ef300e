/*
 * Shows live game state from a feed as a Blazor component. On init it starts the feed loop. Each
 * callback runs through InvokeAsync, so the latest snapshot and status are written and re-rendered
 * on the renderer's context. Language changes also re-render, and after every render a JS module
 * applies the current UI language. Disposal unsubscribes, cancels, awaits the loop, then disposes
 * the token source.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DORVIDEX.Live;
using DORVIDEX.Live.Client;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
using System.Text.Json;

namespace DORVIDEX.Local.Components;

public partial class LiveView : LocalizedComponent, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private LiveStateStore Store { get; set; } = null!;
    [Inject] private LocalSettings Settings { get; set; } = null!;
    [Inject] private LiveFeed Feed { get; set; } = null!;

    private readonly CancellationTokenSource stop = new();
    private Task? loop;
    private LiveSnapshot? snapshot;
    private FeedConnectionStatus connection = FeedConnectionStatus.Connecting;

    protected override void OnInitialized()
    {
        UiText.Changed += LanguageUpdated;
        loop = Feed.RunAsync((state, status) => InvokeAsync(() =>
        {
            // A null state keeps the previous snapshot while the status still updates.
            if (state is not null) snapshot = state;
            connection = status;
            StateHasChanged();
        }), stop.Token);
    }

    private void LanguageUpdated()
    {
        // Skips re-rendering once disposal has begun.
        if (!stop.IsCancellationRequested)
            InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Runs after every render, not only the first; a lost JS connection or cancellation is
    /// ignored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            var language = await JS.InvokeAsync<IJSObjectReference>(
                "import",
                "./interface-language.js");
            await language.InvokeVoidAsync("apply", UiText.Language);
            await language.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A non-connected status wins over freshness; when connected but no snapshot exists yet, the
    /// waiting text is shown.
    /// </summary>
    private string Status => connection != FeedConnectionStatus.Connected
        ? UiText.T("LOKALE VERBINDUNG GETRENNT")
        : snapshot?.Freshness switch
        {
            DataFreshness.Live => "● GSI LIVE",
            DataFreshness.Stale => UiText.T("DATEN VERALTET"),
            DataFreshness.Disconnected => UiText.T("KEIN GSI-SIGNAL"),
            _ => UiText.T("WARTE AUF CS2")
        };

    /// <summary>
    /// A known kind shows its enum name; Unknown falls back to the weapon's name, then to the
    /// translated placeholder.
    /// </summary>
    private static string WeaponLabel(WeaponState? weapon) =>
        weapon?.Kind is { } kind and not WeaponKind.Unknown
            ? kind.ToString()
            : weapon?.Name ?? UiText.T("Waffe unbekannt");

    private static string Value(int? value) => value?.ToString() ?? "—";

    public async ValueTask DisposeAsync()
    {
        UiText.Changed -= LanguageUpdated;
        stop.Cancel();
        // The loop is awaited before the token source is disposed, so the loop never uses a
        // disposed source.
        if (loop is not null) await loop;
        stop.Dispose();
    }
}
