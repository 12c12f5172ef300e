/*
 * Publishes one toast per component instance into a ToastState, keyed by a Guid created for that
 * instance. On each parameter change it publishes, replaces or withdraws the toast, and Dispose
 * withdraws it.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class ToastMessage : LocalizedComponent, IDisposable
{
    private readonly Guid id = Guid.NewGuid();
    private ToastState? published;
    private ToastState? fallback;
    private (string Text, string Kind, string? Title, long Revision)? previous;

    [CascadingParameter] public ToastState? Toasts { get; set; }
    [Parameter] public string? Text { get; set; }
    [Parameter] public string Kind { get; set; } = "info";
    [Parameter] public string? Title { get; set; }
    [Parameter] public long Revision { get; set; }

    protected override void OnParametersSet()
    {
        // With no cascaded state, a private fallback is created once and then reused, so the
        // message always has a target.
        var target = Toasts ?? (fallback ??= new ToastState(null));
        if (!ReferenceEquals(target, published))
        {
            published?.Remove(id);
            // Clearing previous makes the current message publish again on the new target.
            previous = null;
            published = target;
            if (Toasts is not null)
            {
                // A cascaded state makes the fallback unnecessary, so it is disposed and dropped.
                fallback?.Dispose();
                fallback = null;
            }
        }

        if (string.IsNullOrWhiteSpace(Text))
        {
            // Forgetting previous means the same text shown again later is published anew.
            previous = null;
            target.Remove(id);
            return;
        }

        // Tuple equality compares all four fields, so raising Revision republishes identical text.
        var next = (Text.Trim(), ToastState.NormalizeKind(Kind),
            string.IsNullOrWhiteSpace(Title) ? null : Title.Trim(), Revision);

        // Re-renders with unchanged parameters must not republish the
        // toast; each message is published once.
        if (previous == next)
            return;

        previous = next;
        target.PublishMessage(id, next.Item1, next.Item2, next.Item3);
    }

    public void Dispose()
    {
        published?.Remove(id);
        fallback?.Dispose();
    }
}
