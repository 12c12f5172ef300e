/*
 * Shows an update prompt whenever Updates reports a notice for the current casting state, and
 * re-evaluates on update, runtime or overlay changes and on a 15-minute background check. Refresh
 * moves work onto the renderer, and RefreshAsync keeps at most one dialog open, cancelling it if
 * the release due changes. Accepting installs only if the same release is still due, while
 * dismissing defers the notice. Dispose stops the timer, unhooks handlers and cancels any open
 * dialog.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Contracts;
using DORVIDEX.Maui.Updates;

namespace DORVIDEX.Maui.Components;

public partial class DesktopUpdateNotice : IDisposable
{
    [Inject] DesktopOverlay Overlay { get; set; } = default!;
    [Inject] LocalRuntime Runtime { get; set; } = default!;
    [Inject] DesktopUpdates Updates { get; set; } = default!;
    readonly PeriodicTimer timer = new(TimeSpan.FromMinutes(15));
    CancellationTokenSource? prompt;
    UpdateRelease? showing;
    bool disposed;

    /// <summary>
    /// True when any HUD is connected or the overlay runs; it shapes which notice applies.
    /// </summary>
    bool Casting => Runtime.ConnectedHuds > 0 || Overlay.Running;

    protected override async Task OnInitializedAsync()
    {
        if (!Updates.Configured) return;
        Updates.Changed += Refresh;
        Runtime.Changed += Refresh;
        Overlay.StatusChanged += OverlayChanged;
        // Not awaited, so the check loop runs alongside initialization.
        CheckPeriodically();
        await Updates.InitializeAsync();
        Refresh();
    }
    async Task CheckPeriodically()
    {
        while (await timer.WaitForNextTickAsync()) if (!disposed) await Updates.CheckInBackgroundAsync();
    }
    void OverlayChanged(string _) => Refresh();
    void Refresh() => _ = InvokeAsync(RefreshAsync);
    async Task RefreshAsync()
    {
        if (disposed) return;
        var release = Updates.NoticeFor(Casting);
        if (prompt is not null)
        {
            // Cancelling ends the open dialog; the finally block clears it and the Refresh below
            // reopens with the new release.
            if (release != showing) prompt.Cancel();
            return;
        }
        if (release is null || Updates.Busy) return;
        using var cancellation = new CancellationTokenSource();
        try
        {
            prompt = cancellation;
            showing = release;
            // The notice is checked again after the dialog closes because state can change while
            // it is open.
            if (await DesktopUpdateDialog.ShowAsync(release, Updates.Error, cancellation.Token) && !cancellation.IsCancellationRequested && Updates.NoticeFor(Casting) == release)
                await InstallAsync(release, cancellation.Token);
            else if (!cancellation.IsCancellationRequested && Updates.NoticeFor(Casting) == release)
                Updates.DeferNotice();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        finally { prompt = null; showing = null; }
        Refresh();
    }
    async Task InstallAsync(UpdateRelease release, CancellationToken token)
    {
        if (Updates.Available is null) await Updates.CheckAsync();
        if (token.IsCancellationRequested || Updates.Busy || Updates.Available != release || Updates.NoticeFor(Casting) is null) return;
        Updates.DeferNotice();
        // The lambda reads Casting each time it is invoked, not once here.
        await Updates.DownloadAndLaunchAsync(() => !Casting);
    }
    public void Dispose()
    {
        disposed = true;
        timer.Dispose();
        Updates.Changed -= Refresh;
        Runtime.Changed -= Refresh;
        Overlay.StatusChanged -= OverlayChanged;
        prompt?.Cancel();
    }
}
