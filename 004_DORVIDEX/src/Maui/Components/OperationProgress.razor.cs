using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// A standard-size in-toast progress bar for long-running local operations (backup, restore, HEVC
/// conversion, and similar) that apps report themselves. It forwards to the shell's
/// <see cref="ToastState"/>, so it renders vertically centered on both form factors — a Fluent toast
/// at width/tablet, a sheet at phone. The payload is bytes, because that is the only unit every
/// subsystem shares — see <see cref="ToastState.PublishOperation"/>.
/// </summary>
public class OperationProgress : LocalizedComponent, IDisposable
{
    /// <summary>
    /// Fixed for the instance's lifetime, so each publish replaces this operation's card instead of
    /// adding another.
    /// </summary>
    private readonly Guid id = Guid.NewGuid();

    // The state the operation is currently published under: the shell's (in-app) one, or the
    // component's own persistent fallback for pages outside it. OnParametersSet reconciles these.
    private ToastState? published;
    private ToastState? fallback;

    [CascadingParameter] public ToastState? Toasts { get; set; }

    /// <summary>The operation's headline, e.g. "Backing up…" — rendered sentence case with an ellipsis.</summary>
    [Parameter, EditorRequired] public string Label { get; set; } = Localization.UiText.T("Wird bearbeitet …");

    /// <summary>The concrete located item (&lt;see cref="ToastState.Detail"/&gt; renders it in single-line truncation).</summary>
    [Parameter] public string? Detail { get; set; }

    /// <summary>Exact units completed; the bar fills to bytes / <see cref="TotalBytes"/>.</summary>
    [Parameter] public long BytesTransferred { get; set; }

    /// <summary>Exact total units to measure against (null = reported externally; the bar leaves the value unset).</summary>
    [Parameter] public long? TotalBytes { get; set; }

    /// <summary>Invoked once when the operator chooses to cancel; what counts as cancel is the host's.</summary>
    [Parameter] public EventCallback Cancel { get; set; }

    /// <summary>True while the host is acting on a cancellation request (toggles the affordance to a spinner).</summary>
    [Parameter] public bool Cancelling { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Only pages without a cascaded state render their own viewport; under the shell this
        // component renders nothing itself.
        if (fallback is not null)
        {
            __builder.OpenComponent<ToastViewport>(0);
            __builder.AddComponentParameter(1, "State", fallback);
            __builder.CloseComponent();
        }
    }

    protected override void OnParametersSet()
    {
        // Effective state resolves every render: the cascade once it is present, else the
        // component's own viewport (created lazily, so chrome-less pages pay nothing). The card
        // follows this instance onto whichever state it sets — retracting from a superseded one —
        // exactly as for the shell's own subsystems, so there is a single presence at any width.
        var effective = Toasts ?? fallback ?? (fallback = new ToastState(null));

        // Only a change of target state moves the card, so it is removed from the old state before
        // the new one is recorded; otherwise the id would stay published on both.
        if (!ReferenceEquals(effective, published))
        {
            published?.Remove(id);
            published = effective;

            // The fallback viewport is redundant once a shell state is present.
            if (Toasts is not null)
            {
                // The fallback is disposed only after published already points at the shell state,
                // so nothing is left published on a disposed state.
                fallback?.Dispose();
                fallback = null;
            }
        }

        // Publishing runs on every parameter set, not only on a switch, so progress, detail and
        // the cancelling flag reach the card each render under the same id.
        effective.PublishOperation(id, Label, Detail, BytesTransferred, TotalBytes, Cancel, Cancelling);
    }

    public void Dispose()
    {
        // Retracts from whichever state currently holds the card, shell or fallback.
        published?.Remove(id);
        fallback?.Dispose();
    }
}
