/*
 * Renders the toasts held by a ToastState and re-renders whenever that state raises Changed.
 * Static helpers map a toast kind to an icon and a default title, and format the remaining
 * lifetime and byte counts.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Localization;
using static DORVIDEX.Localization.UiText;

namespace DORVIDEX.Maui.Components;

public partial class ToastViewport : LocalizedComponent, IDisposable
{
    private ToastState? subscribed;
    private bool disposed;

    [Parameter, EditorRequired] public ToastState State { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Only a new State instance re-subscribes; the old handler is removed first so events are
        // not delivered twice.
        if (ReferenceEquals(State, subscribed)) return;
        if (subscribed is not null) subscribed.Changed -= Updated;
        subscribed = State;
        subscribed.Changed += Updated;
    }

    private void Updated()
    {
        if (disposed) return;
        // InvokeAsync moves the re-render onto the component's dispatcher; disposed is checked
        // again because disposal can happen before the queued callback runs.
        _ = InvokeAsync(() => { if (!disposed) StateHasChanged(); });
    }

    public void Dispose()
    {
        disposed = true;
        if (subscribed is not null) subscribed.Changed -= Updated;
    }

    /// <summary>
    /// Kinds not listed, including "info", fall back to the info icon.
    /// </summary>
    private static string Icon(string kind) => kind switch
    {
        "success" => "check",
        "error" or "warning" => "alert-triangle",
        "progress" => "refresh",
        _ => "info-circle"
    };

    private static string DefaultTitle(string kind) => kind switch
    {
        "success" => T("Erledigt"),
        "warning" => T("Bitte beachten"),
        "error" => T("Nicht abgeschlossen"),
        _ => T("Hinweis")
    };

    /// <summary>
    /// Gives the share of MessageLifetime left, clamped to 0–1; half the lifetime yields "0.5".
    /// Invariant culture keeps '.' as the decimal point.
    /// </summary>
    private static string RemainingFraction(TimeSpan remaining) =>
        Math.Clamp(remaining.TotalSeconds / ToastState.MessageLifetime.TotalSeconds, 0, 1)
            .ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Values use binary units, for example 2048 → "2 KiB" and 3145728 → "3.0 MiB", with separators
    /// taken from UiText.Culture.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1048576 => (bytes / 1024.0).ToString("0", UiText.Culture) + " KiB",
        _ => (bytes / 1048576.0).ToString("0.0", UiText.Culture) + " MiB"
    };
}
