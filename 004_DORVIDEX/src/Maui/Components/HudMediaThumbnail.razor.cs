/*
 * Renders a clickable thumbnail button for one HUD media item. It shows an image once `thumbnail`
 * is set, and otherwise a localized loading or failure message. The parameters, plus the current
 * cloud profile and workspace site, form a `scope`. When that scope changes, `OnParametersSet`
 * resets the display state, cancels outstanding work and bumps `generation`. `Current` later uses
 * that counter to reject stale tickets. `DisposeAsync` invalidates everything the same way and
 * releases the JS module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public class HudMediaThumbnail : LocalizedComponent, IAsyncDisposable
{
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public Guid HudId { get; set; }
    [Parameter, EditorRequired] public CloudHudMedia Media { get; set; } = null!;
    [Parameter] public EventCallback<CloudHudMedia> Open { get; set; }
    [Inject] private WorkspaceSync Sync { get; set; } = null!;
    [Inject] private CloudSession Cloud { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// Static, so these two slots are shared by every instance of this component rather than held
    /// per thumbnail.
    /// </summary>
    private static readonly SemaphoreSlim loadingSlots = new(2, 2);
    private string? thumbnail;
    private bool disposed;
    private bool failed;
    private bool pending;
    private int generation;
    /// <summary>
    /// The whole tuple is compared, so the same media seen under another profile or site counts as
    /// a new scope.
    /// </summary>
    private (Guid HudId, Guid MediaId, string? Profile, Guid? Site) scope;
    private CancellationTokenSource? loadCancel;
    private IJSObjectReference? module;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "button");
        __builder.AddAttribute(1, "type", "button");
        __builder.AddAttribute(2, "class", "hud-listing-thumbnail");
        __builder.AddAttribute(3, "aria-label", DORVIDEX.Localization.UiText.T("Bild anzeigen") + ": " + Label);
        // The click forwards the current `Media` whether or not its image has loaded.
        __builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open.InvokeAsync(Media)));
        if (thumbnail is not null)
        {
            __builder.OpenElement(5, "img");
            __builder.AddAttribute(6, "src", thumbnail);
            __builder.AddAttribute(7, "alt", Label);
            __builder.AddAttribute(8, "width", "320");
            __builder.AddAttribute(9, "height", "180");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "hud-listing-thumbnail-state");
            __builder.AddContent(12, failed ? DORVIDEX.Localization.UiText.T("Vorschaubild nicht verfügbar") : DORVIDEX.Localization.UiText.T("Vorschaubild wird geladen …"));
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        var next = (HudId, Media.Id, Cloud.Profile?.Id, Sync.Current?.Id);
        if (next == scope) return;
        scope = next;
        // Any earlier ticket now fails `Current`; for example, ticket 3 against generation 4.
        generation++;
        pending = true;
        failed = false;
        thumbnail = null;
        // The source is cancelled before it is disposed, then cleared, so no later call touches a
        // disposed source.
        loadCancel?.Cancel();
        loadCancel?.Dispose();
        loadCancel = null;
    }
    /// <summary>
    /// Profile and site are re-read live, because the services can change without new parameters
    /// arriving.
    /// </summary>
    private bool Current(int ticket) => !disposed && ticket == generation && scope.Profile == Cloud.Profile?.Id && scope.Site == Sync.Current?.Id;

    public async ValueTask DisposeAsync()
    {
        disposed = true;
        generation++;
        thumbnail = null;
        loadCancel?.Cancel();
        loadCancel?.Dispose();
        loadCancel = null;
        if (module is not null)
        {
            try { await module.DisposeAsync(); }
            catch (Exception exception) when (exception is JSDisconnectedException or OperationCanceledException or JSException or ObjectDisposedException) { }
            module = null;
        }
    }
}
