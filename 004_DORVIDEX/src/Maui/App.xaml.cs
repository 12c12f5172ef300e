using DORVIDEX.Local.Contracts;
using DORVIDEX.Local.Overlay;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui;

/// <summary>
/// The application. It creates the main window and ties the runtime, the overlay and the
/// update installation to that window's lifetime.
/// </summary>
public partial class App : Application
{
    private readonly LocalRuntime runtime;
    private readonly CastEditorWindows editors;
    private readonly DesktopOverlay overlay;
    private readonly Updates.DesktopUpdates updates;

    public App(LocalRuntime runtime, CastEditorWindows editors, DesktopOverlay overlay,
               Updates.DesktopUpdates updates)
    {
        this.runtime = runtime;
        this.editors = editors;
        this.overlay = overlay;
        this.updates = updates;
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new MainPage())
        {
            Title = "dorviDex — priravio's Observer Utility",
            Width = 1500, Height = 950, MinimumWidth = 320, MinimumHeight = 480,
        };
        // Created runs once the platform handler exists, which is what makes the native WinUI
        // window and its AppWindow reachable here.
        window.Created += (_, _) =>
        {
            var native = (Microsoft.UI.Xaml.Window)window.Handler.PlatformView!;
            updates.ConfigureInstallation(
                () => MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Declining the install prompt returns false before any editor is asked to
                    // close; otherwise the result of closing the editors decides whether the
                    // update proceeds.
                    if (!await window.Page!.DisplayAlertAsync(
                        UiText.T("Update jetzt installieren?"),
                        UiText.T("dorviDex wird beendet, das Update installiert und dorviDex anschließend wieder gestartet. Ein laufender Cast wird beendet."),
                        UiText.T("Installieren und neu starten"), UiText.T("Abbrechen")))
                        return false;
                    return await editors.CloseAllAsync();
                }),
                () => MainThread.BeginInvokeOnMainThread(native.Close));

            // An opened dorvidex:// link brings the window to the front until the window is destroyed.
            var acceptingHudLinks = true;
            void ShowHudLinkWindow()
            {
                window.Dispatcher.Dispatch(() =>
                {
                    // Dispatched calls can still arrive after Destroying has run, so the flag
                    // stops them from touching a native window that is going away.
                    if (!acceptingHudLinks) return;
                    if (native.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
                        presenter.Restore();
                    native.AppWindow.Show();
                    native.Activate();
                });
            }
            Cloud.HudAppLinks.Shared.ForegroundRequested += ShowHudLinkWindow;
            window.Destroying += (_, _) =>
            {
                acceptingHudLinks = false;
                Cloud.HudAppLinks.Shared.ForegroundRequested -= ShowHudLinkWindow;
            };

            // No window may open beyond the visible work area. Creation‑time sizing alone
            // would leave an already larger window (or one saved from another monitor) unreachable.
            var work = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(native.AppWindow.Id,
                Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
            var size = native.AppWindow.Size;
            // Each dimension is clamped on its own, so a 2000x900 window on a 1920x1040 work area
            // becomes 1920x900.
            if (size.Width > work.Width || size.Height > work.Height)
                native.AppWindow.Resize(new Windows.Graphics.SizeInt32(
                    Math.Min(size.Width, work.Width), Math.Min(size.Height, work.Height)));

            // Closing is cancelled first and re-raised via native.Close once cleanup finishes;
            // readyToClose lets that second Close pass through, and closing drops repeated close
            // requests while cleanup is still running.
            bool closing = false, readyToClose = false;
            native.AppWindow.Closing += async (_, args) =>
            {
                if (readyToClose) return;
                args.Cancel = true;
                if (closing) return;
                closing = true;
                try
                {
                    // If the user keeps an editor open, closing is reset so a later close attempt
                    // starts the cleanup again and the window stays open.
                    if (!await editors.CloseAllAsync())
                    {
                        closing = false;
                        return;
                    }
                    // The overlay stops before the runtime is disposed.
                    try { await overlay.StopAsync(); }
                    finally { await runtime.DisposeAsync(); }
                }
                catch (Exception) { /* shutdown defect: closing anyway, never a zombie window */ }
                finally
                {
                    // Only an accepted close reaches here with closing still true; after a failed
                    // cleanup the window closes anyway.
                    if (closing) { readyToClose = true; native.Close(); }
                }
            };
        };
        // A local integration test brings the service up the moment the window exists, so a
        // defect terminates the process.
        if (Environment.GetCommandLineArgs().Contains("--local-test"))
            window.Created += async (_, _) =>
            {
                // Any startup exception ends the process with exit code 1, so the test sees the
                // failure as a nonzero exit.
                try { await runtime.StartAsync(); }
                catch (Exception) { Environment.Exit(1); }
            };
        // Destroying also covers teardown that bypasses the AppWindow Closing handler, so the
        // overlay and runtime are stopped on either path.
        window.Destroying += async (_, _) =>
        {
            // The overlay reads the runtime; it stops before the runtime is disposed.
            try
            {
                try { await overlay.StopAsync(); }
                finally { await runtime.DisposeAsync(); }
            }
            catch (Exception) { /* the process exits right away; a busy database is not recovered */ }
        };
        return window;
    }
}
