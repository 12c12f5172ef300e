/*
 * Hosts a WebView2 page on its own STA thread and draws it through DirectComposition into a
 * click-through window that follows the visible game window. StartAsync makes sure the host
 * thread, window and composition device exist, then runs Prepare on that thread's dispatcher.
 * Prepare builds a new browser as the candidate, navigates it, and waits for both navigation and a
 * readiness message from the page before swapping it in as the active browser and disposing the
 * old one. A timer places the window over the game's client area and sets or clears the active
 * visual as the composition root. Stopping raises a generation counter, cancels any start in
 * progress and runs CloseOnThread, which tears everything down and shuts the dispatcher down so
 * the thread ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace DORVIDEX.Overlay.Windows;

/// <summary>
/// Holds at most one host thread at a time, and at most one active browser plus one browser being
/// prepared.
/// </summary>
internal sealed class DirectCompositionOverlay
{
    /// <summary>
    /// Dispatcher of the host thread. It is null before the first start and again after that
    /// thread's loop has ended.
    /// </summary>
    private Dispatcher? dispatcher;
    private DirectCompositionNative.HostWindow? source;
    private DirectCompositionNative.Device? device;
    private DirectCompositionNative.Target? target;
    private DispatcherTimer? tracking;
    /// <summary>
    /// Completes once a host thread has finished its cleanup, so EnsureHost and CloseHost can wait
    /// for a previous host to end.
    /// </summary>
    private TaskCompletionSource? closed;
    /// <summary>
    /// Lets only one StopAsync close the host at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private readonly object cancellationGate = new();
    /// <summary>
    /// Linked cancellation source of the StartAsync that is running now. It is read and written
    /// only under cancellationGate.
    /// </summary>
    private CancellationTokenSource? opening;
    /// <summary>
    /// Raised by each CancelOpening. StartAsync compares it with a copy taken earlier to notice a
    /// stop that happened before its cancellation source was registered.
    /// </summary>
    private long stopGeneration;
    /// <summary>
    /// Set by CloseOnThread and cleared when a new host thread starts. While it is true, teardown
    /// does not run twice and Track does nothing.
    /// </summary>
    private volatile bool closing;
    /// <summary>
    /// Volatile because Running reads it from threads other than the host thread.
    /// </summary>
    private volatile Browser? active;
    /// <summary>
    /// Browser being prepared. Window size and DPI messages resize it together with active, so it
    /// already fits the window when it is swapped in.
    /// </summary>
    private Browser? candidate;
    /// <summary>
    /// Whether the active visual is currently set as the composition root. SetPresentationVisible
    /// uses it to skip commits that would change nothing.
    /// </summary>
    private bool presentationVisible;

    internal event Action<string>? StatusChanged;
    internal event Action? Closed;
    internal event Action<Uri, string, string, string>? NavigationCommitted;
    internal bool Running => active is not null;
    /// <summary>
    /// 0 when no host window exists. Resize and Track treat 0 as "nothing to do".
    /// </summary>
    internal nint Handle => source?.Handle ?? 0;

    /// <summary>
    /// Waits for the host first. The browser is then built on the host thread, and StartAsync
    /// awaits it with a 45 second limit.
    /// </summary>
    internal async Task StartAsync(Uri address, string directory, Action? beforeCommit, CancellationToken cancellationToken)
    {
        await EnsureHost(cancellationToken);

        // Takes this copy before registering. If CancelOpening runs in between, the copy no longer
        // matches and the start is abandoned instead of registering a source that nobody will
        // cancel.
        long generation = Interlocked.Read(ref stopGeneration);
        Preparation preparation = new();
        using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (cancellationGate)
        {
            if (Interlocked.Read(ref stopGeneration) != generation)
                throw new OperationCanceledException("Overlay wurde während des Starts entfernt.");

            opening = cancel;
        }

        try
        {
            // InvokeAsync of an async lambda gives a Task<Task>. Unwrap makes the await cover the
            // whole of Prepare, not just its first synchronous part.
            Task preparationTask = dispatcher!.InvokeAsync(() => Prepare(address, directory, beforeCommit, preparation, cancel.Token)).Task.Unwrap();
            try
            {
                // The filter lets a caller cancellation that Prepare is already seeing pass
                // straight through. After a timeout or a fault, the linked source is cancelled so
                // that Prepare cannot still commit.
                await preparationTask.WaitAsync(TimeSpan.FromSeconds(45), cancel.Token);
            }
            catch (Exception) when (preparation.Committed || !cancel.IsCancellationRequested)
            {
                // Cancels the abandoned preparation so it cannot commit later.
                cancel.Cancel();
                // Reads the exception of an abandoned preparation that faults later, so that it is
                // not left unobserved.
                _ = preparationTask.ContinueWith(previous => _ = previous.Exception, TaskContinuationOptions.OnlyOnFaulted);
                throw;
            }
        }
        finally
        {
            // Clears the registration only if it is still this call's source, because a later
            // StartAsync may already have replaced it.
            lock (cancellationGate)
                if (ReferenceEquals(opening, cancel))
                    opening = null;
        }
    }

    /// <summary>
    /// Reuses a host thread that is running and not closing. Otherwise it waits up to 5 seconds for
    /// the old thread to end, which throws TimeoutException if it does not, and then starts a new
    /// one.
    /// </summary>
    private async Task EnsureHost(CancellationToken token)
    {
        if (!closing && source is not null && dispatcher is { HasShutdownStarted: false })
            return;

        Task? previous = closed?.Task;
        if (previous is not null)
            await previous.WaitAsync(TimeSpan.FromSeconds(5), token);

        TaskCompletionSource loaded = new(TaskCreationOptions.RunContinuationsAsynchronously);
        TaskCompletionSource done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before the thread starts, so CloseHost or the next EnsureHost can wait for this
        // thread even while setup is still running.
        closed = done;
        Thread thread = new(() =>
        {
            try
            {
                // Creates the dispatcher bound to this new thread, and the rest of the code
                // marshals onto it.
                dispatcher = Dispatcher.CurrentDispatcher;
                closing = false;
                source = new DirectCompositionNative.HostWindow(WindowMessage);
                // If the window is disposed from outside, the overlay is torn down through the
                // same path as a normal close.
                source.Disposed += (_, _) => CloseOnThread();
                DirectCompositionNative.EnableMousePassthrough(source.Handle);
                Guid deviceId = typeof(DirectCompositionNative.Device).GUID;
                DirectCompositionNative.DCompositionCreateDevice(0, in deviceId, out device);
                // Binds the composition target to the host window. Nothing is shown until
                // SetPresentationVisible sets a root visual.
                device.CreateTargetForHwnd(source.Handle, true, out target);
                device.Commit();
                DirectCompositionNative.ShowWindow(source.Handle, 4);
                // Track runs on this thread every 500 ms at Background priority, so it never
                // competes with browser work.
                tracking = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Background, Track, dispatcher);
                tracking.Start();
                // Signalled before Dispatcher.Run, because Run blocks until the dispatcher shuts
                // down.
                loaded.TrySetResult();
                Dispatcher.Run();
            }
            catch (Exception error)
            {
                // A setup failure faults the await in EnsureHost. The finally block still cleans
                // up whatever was created before the failure.
                loaded.TrySetException(error);
            }
            finally
            {
                // Runs after the dispatcher loop ends or after setup fails. CloseOnThread returns
                // at once if teardown already happened.
                CloseOnThread();
                dispatcher = null;
                done.TrySetResult();
            }
        }) { IsBackground = true, Name = "DORVIDEX direct WebView2 overlay" };
        // WebView2 and the COM objects used here need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        await loaded.Task.WaitAsync(token);
    }

    /// <summary>
    /// Reports itself transparent to hit tests and refuses activation on mouse clicks, so input
    /// goes to the window underneath. A close request is deferred to the dispatcher rather than
    /// destroying the window here.
    /// </summary>
    private nint WindowMessage(nint window, int message, nint wp, nint lp, ref bool handled)
    {
        switch (message)
        {
            case DirectCompositionNative.WmNcHitTest:
                handled = true;
                return DirectCompositionNative.HTTRANSPARENT;
            case DirectCompositionNative.WmMouseActivate:
                handled = true;
                return DirectCompositionNative.MaNoActivate;
            case DirectCompositionNative.WmEraseBackground:
                handled = true;
                return 1;
            case DirectCompositionNative.WmClose:
                handled = true;
                dispatcher?.BeginInvoke(CloseOnThread);
                return 0;
            case DirectCompositionNative.WmSize:
            case DirectCompositionNative.WmDpiChanged:
                Resize(active);
                Resize(candidate);
                return 0;
            default:
                return 0;
        }
    }

    /// <summary>
    /// Sizes the browser to the host client area in raw pixels, at least 1×1. The scale comes from
    /// the window DPI: 144 DPI gives 144 / 96 = 1.5, and a DPI of 0 falls back to 1.0.
    /// </summary>
    private void Resize(Browser? browser)
    {
        if (browser is null || Handle == 0 || !DirectCompositionNative.GetClientRect(Handle, out DirectCompositionNative.Rect bounds))
            return;
        browser.Controller.Bounds = new System.Drawing.Rectangle(0, 0, Math.Max(1, bounds.Right), Math.Max(1, bounds.Bottom));
        uint dpi = DirectCompositionNative.GetDpiForWindow(Handle);
        browser.Controller.RasterizationScale = (dpi == 0 ? 96.0 : dpi) / 96.0;
    }

    /// <summary>
    /// On each tick it finds the game window and, if that window is shown, not minimized and has a
    /// non-empty client area, moves the overlay onto that client area in screen coordinates. For
    /// example, a client area at (100, 50) of size 1920×1080 puts the overlay at (100, 50) with
    /// that size.
    /// </summary>
    private void Track(object? sender, EventArgs args)
    {
        if (closing || Handle == 0)
            return;

        nint game = FindGameWindow();
        DirectCompositionNative.Rect rect = new();
        DirectCompositionNative.Point origin = new();
        bool targetVisible = DirectCompositionNative.IsWindowVisible(game)
            && !DirectCompositionNative.IsIconic(game)
            && DirectCompositionNative.GetClientRect(game, out rect)
            && DirectCompositionNative.ClientToScreen(game, ref origin)
            && rect.Right > 0
            && rect.Bottom > 0;
        if (targetVisible)
        {
            DirectCompositionNative.Rect previous = new();
            // Read before Position moves the window, so the check below sees the old location.
            DirectCompositionNative.GetWindowRect(Handle, out previous);
            OverlayWindowTracking.Position(Handle, origin.X, origin.Y, rect.Right, rect.Bottom);
            // WebView2 is told only about real moves. A pure resize reaches the browsers through
            // the size message instead.
            if (previous.Left != origin.X || previous.Top != origin.Y)
            {
                active?.Controller.NotifyParentWindowPositionChanged();
                candidate?.Controller.NotifyParentWindowPositionChanged();
            }
        }
        // The overlay is shown only while a game window is visible and a browser has been
        // committed.
        SetPresentationVisible(targetVisible && active is not null);
    }

    /// <summary>
    /// Does nothing when the composition objects are gone or the state would not change. Otherwise
    /// it sets or clears the active visual as root and commits in one step.
    /// </summary>
    internal void SetPresentationVisible(bool visible)
    {
        if (target is null || device is null || presentationVisible == visible)
            return;

        target.SetRoot(visible ? active?.Visual : null);
        device.Commit();
        presentationVisible = visible;
        StatusChanged?.Invoke(visible
            ? "Overlay über CS2 aktiv · bleibt bei Fokuswechsel sichtbar"
            : "Overlay bereit · wartet auf ein sichtbares CS2-Fenster");
    }

    /// <summary>
    /// Runs on the host thread. Every exit before the commit point goes through the finally block
    /// below, which closes the new controller and releases its visual.
    /// </summary>
    private async Task Prepare(Uri address, string directory, Action? beforeCommit, Preparation preparation, CancellationToken token)
    {
        CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(directory, "overlay-browser"));
        token.ThrowIfCancellationRequested();
        // The composition controller is parented to the host window, but its output goes into the
        // visual assigned below, not into the window itself.
        CoreWebView2CompositionController controller = await environment.CreateCoreWebView2CompositionControllerAsync(Handle);
        DirectCompositionNative.Visual? visual = null;
        Browser? browser = null;
        bool committed = false;
        try
        {
            token.ThrowIfCancellationRequested();
            device!.CreateVisual(out visual);
            browser = new Browser(controller, visual);
            // Published before loading starts, so size and DPI messages during navigation also
            // resize this browser.
            candidate = browser;
            controller.RootVisualTarget = visual;
            controller.DefaultBackgroundColor = System.Drawing.Color.Transparent;
            // Scale detection is off because Resize sets the rasterization scale from the window's
            // own DPI. UseRawPixels keeps the bounds in the same physical pixels that
            // GetClientRect returns.
            controller.ShouldDetectMonitorScaleChanges = false;
            controller.BoundsMode = CoreWebView2BoundsMode.UseRawPixels;
            controller.IsVisible = true;
            Resize(browser);

            CoreWebView2 core = controller.CoreWebView2;
            // Turns off browser UI, blocks pop-up windows, denies every permission request and
            // cancels every download.
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.NewWindowRequested += (_, e) => e.Handled = true;
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            core.DownloadStarting += (_, e) => e.Cancel = true;

            TaskCompletionSource navigated = new(TaskCreationOptions.RunContinuationsAsynchronously);
            TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // A unique id for this preparation. The readiness script carries it, so messages from
            // an older page or an older attempt are ignored.
            string attempt = Guid.NewGuid().ToString("N");
            ulong pendingNavigation = 0;
            Uri? pendingAddress = null;
            (ulong Navigation, Uri Address, string Id, string Version, string Route)? document = null;
            core.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? target)
                    || target.GetLeftPart(UriPartial.Authority) != address.GetLeftPart(UriPartial.Authority))
                {
                    e.Cancel = true;
                    return;
                }
                pendingNavigation = e.NavigationId;
                pendingAddress = target;
                document = null;
            };
            // Records only 2xx responses to top-level document requests whose URL, fragment
            // ignored, equals the navigation that is pending. The id and version headers are
            // required, and the route header defaults to an empty string.
            core.WebResourceResponseReceived += (_, e) =>
            {
                if (pendingAddress is null || e.Response.StatusCode is < 200 or >= 300
                    || !e.Request.Headers.Contains("Sec-Fetch-Dest")
                    || e.Request.Headers.GetHeader("Sec-Fetch-Dest") != "document"
                    || !Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out Uri? response)
                    || Uri.Compare(response, pendingAddress, UriComponents.HttpRequestUrl, UriFormat.UriEscaped, StringComparison.Ordinal) != 0)
                {
                    return;
                }
                // The first non-redirect document response is the only response
                // trusted to describe this HUD artifact.
                var headers = e.Response.Headers;
                if (!headers.Contains("X-DORVIDEX-Hud-Id") || !headers.Contains("X-DORVIDEX-Hud-Version"))
                    return;
                document = (
                    pendingNavigation,
                    response,
                    headers.GetHeader("X-DORVIDEX-Hud-Id"),
                    headers.GetHeader("X-DORVIDEX-Hud-Version"),
                    headers.Contains("X-DORVIDEX-Hud-Route") ? headers.GetHeader("X-DORVIDEX-Hud-Route") : "");
            };
            // The first completion decides the navigated task, and later ones cannot change it.
            // The event is raised only after commit, for the browser that is active, and only when
            // the recorded document belongs to this navigation and still matches the current
            // source URL.
            core.NavigationCompleted += (_, e) =>
            {
                if (!e.IsSuccess || e.HttpStatusCode >= 400)
                {
                    navigated.TrySetException(new IOException("HUD-Navigation fehlgeschlagen: " + e.WebErrorStatus));
                    return;
                }
                navigated.TrySetResult();
                if (preparation.Committed && ReferenceEquals(active, browser)
                    && document is { } committedDocument
                    && committedDocument.Navigation == e.NavigationId
                    && Uri.TryCreate(core.Source, UriKind.Absolute, out Uri? committedAddress)
                    && Uri.Compare(committedAddress, committedDocument.Address, UriComponents.HttpRequestUrl, UriFormat.UriEscaped, StringComparison.Ordinal) == 0)
                {
                    NavigationCommitted?.Invoke(
                        committedAddress,
                        committedDocument.Id,
                        committedDocument.Version,
                        committedDocument.Route);
                }
            };
            // Affects only the readiness wait. Once ready has completed, a later process failure
            // does not change it.
            core.ProcessFailed += (_, _) => ready.TrySetException(new IOException("Die neue Browserdarstellung ist ausgefallen."));
            // Accepts messages only from the page's own origin, of the expected type and with this
            // attempt's id. A malformed message, a missing property or a value that is not a
            // string is ignored.
            core.WebMessageReceived += (_, e) =>
            {
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source)
                    || source.GetLeftPart(UriPartial.Authority) != address.GetLeftPart(UriPartial.Authority))
                    return;
                try
                {
                    using JsonDocument message = JsonDocument.Parse(e.WebMessageAsJson);
                    JsonElement root = message.RootElement;
                    if (root.GetProperty("type").GetString() != "dorvidex-overlay-ready"
                        || root.GetProperty("attemptId").GetString() != attempt)
                        return;
                    if (root.GetProperty("state").GetString() == "ready")
                        ready.TrySetResult();
                    else if (root.GetProperty("state").GetString() == "failed")
                        ready.TrySetException(new IOException("HUD-Ladeprüfung fehlgeschlagen."));
                }
                catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
                {
                }
            };
            // Registered before Navigate, so the readiness script also runs on the first document.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(OverlayReadiness.Script(attempt));
            token.ThrowIfCancellationRequested();
            core.Navigate(address.AbsoluteUri);
            // Both waits follow the token. The 45 second limit comes from StartAsync cancelling
            // the linked source.
            await navigated.Task.WaitAsync(token);
            await ready.Task.WaitAsync(token);

            // This is the atomic point. At this instruction there are no
            // additional awaits, so stopping cannot observe a half-swap.
            token.ThrowIfCancellationRequested();
            // If beforeCommit throws, committed stays false and the new browser is disposed,
            // leaving the previous one in place.
            beforeCommit?.Invoke();
            var previous = active;
            // When the overlay is already shown, the root switches straight to the new visual.
            // Otherwise Track attaches it when the game window is visible.
            if (presentationVisible)
            {
                target!.SetRoot(visual);
                device!.Commit();
            }
            active = browser;
            candidate = null;
            committed = true;
            preparation.Committed = true;
            // Positions the overlay and shows it at once instead of waiting for the next timer
            // tick.
            Track(null, EventArgs.Empty);
            if (previous is not null)
            {
                // The old browser is disposed at ContextIdle priority, after pending work on the
                // dispatcher. A dispatcher shutdown cancels the call, and that is ignored.
                try { await dispatcher!.InvokeAsync(previous.Dispose, DispatcherPriority.ContextIdle); }
                catch (TaskCanceledException) { }
            }
            StatusChanged?.Invoke("Overlay bereit · folgt dem sichtbaren CS2-Fenster");
        }
        finally
        {
            // After a failure or cancellation the candidate slot is cleared only if it still holds
            // this browser. Without a Browser object, the controller and any visual are released
            // directly.
            if (!committed)
            {
                if (ReferenceEquals(candidate, browser))
                    candidate = null;
                if (browser is not null)
                    browser.Dispose();
                else
                {
                    controller.Close();
                    DirectCompositionNative.Release(visual);
                }
            }
        }
    }

    /// <summary>
    /// Used by StopAsync and by CloseOnThread. The increment and the cancel happen under the same
    /// lock that StartAsync uses to register, so a start cannot slip between them.
    /// </summary>
    internal void CancelOpening()
    {
        lock (cancellationGate)
        {
            Interlocked.Increment(ref stopGeneration);
            opening?.Cancel();
        }
    }


    internal async Task StopAsync()
    {
        CancelOpening();
        await gate.WaitAsync();
        try
        {
            await CloseHost();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs teardown on the host thread, then waits up to 5 seconds for that thread to finish its
    /// own cleanup.
    /// </summary>
    private async Task CloseHost()
    {
        Dispatcher? current = dispatcher;
        if (current is { HasShutdownStarted: false })
            await current.InvokeAsync(CloseOnThread);
        Task? wait = closed?.Task;
        if (wait is not null)
            await wait.WaitAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Runs only once per host. Both browser slots are cleared before Closed is raised, so Running
    /// is already false for its handlers.
    /// </summary>
    private void CloseOnThread()
    {
        if (closing)
            return;
        closing = true;
        Browser? current = active;
        active = null;
        Browser? pending = candidate;
        candidate = null;
        Closed?.Invoke();
        // Stops a start that is still preparing, so it cannot commit into a host that is being
        // torn down.
        CancelOpening();
        tracking?.Stop();
        tracking = null;
        try
        {
            try
            {
                // The root is cleared before the browsers close, so composition no longer refers
                // to their visuals. COM errors here do not stop the rest of the teardown.
                target?.SetRoot(null);
                device?.Commit();
            }
            catch (COMException)
            {
            }
            presentationVisible = false;
            try
            {
                current?.Dispose();
            }
            catch (Exception error) when (error is COMException or InvalidOperationException)
            {
            }
            // Skips a second dispose when both slots hold the same browser.
            if (!ReferenceEquals(current, pending))
            {
                try
                {
                    pending?.Dispose();
                }
                catch (Exception error) when (error is COMException or InvalidOperationException)
                {
                }
            }
            // Target and device are released before the window they are bound to is disposed.
            // Disposing the window raises Disposed, which comes back here and returns at once
            // because closing is already set.
            DirectCompositionNative.Release(target);
            DirectCompositionNative.Release(device);
            target = null;
            device = null;
            DirectCompositionNative.HostWindow? window = source;
            source = null;
            window?.Dispose();
            StatusChanged?.Invoke("Overlay geschlossen");
        }
        finally
        {
            // In the finally block, so the dispatcher loop always ends and the host thread can
            // finish even if a teardown step throws.
            dispatcher?.BeginInvokeShutdown(DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Returns the first visible top-level window without an owner that belongs to any process with
    /// the given name, or 0 if none matches. The Process objects are always disposed.
    /// </summary>
    private static nint FindGameWindow()
    {
        Process[] processes = Process.GetProcessesByName("cs2");
        try
        {
            System.Collections.Generic.HashSet<uint> ids = new(processes.Select(p => unchecked((uint)p.Id)));
            nint found = 0;
            DirectCompositionNative.EnumWindows((window, _) =>
            {
                DirectCompositionNative.GetWindowThreadProcessId(window, out uint process);
                if (!ids.Contains(process)
                    || !DirectCompositionNative.IsWindowVisible(window)
                    || DirectCompositionNative.GetWindow(window, DirectCompositionNative.GwOwner) != 0)
                    return true;
                found = window;
                return false;
            }, 0);
            return found;
        }
        finally
        {
            foreach (Process process in processes)
                process.Dispose();
        }
    }

    /// <summary>
    /// Flag shared between Prepare on the host thread and the catch filter in StartAsync on the
    /// caller's thread, so it is volatile.
    /// </summary>
    private sealed class Preparation
    {
        internal volatile bool Committed;
    }

    /// <summary>
    /// Pairs a controller with the visual it renders into. Dispose runs once: it detaches the
    /// visual, closes the controller, and releases the visual even if closing throws.
    /// </summary>
    private sealed class Browser(CoreWebView2CompositionController controller, DirectCompositionNative.Visual visual) : IDisposable
    {
        internal readonly CoreWebView2CompositionController Controller = controller;
        internal readonly DirectCompositionNative.Visual Visual = visual;
        private bool disposed;
        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            try
            {
                Controller.RootVisualTarget = null;
                Controller.Close();
            }
            finally
            {
                DirectCompositionNative.Release(Visual);
            }
        }
    }
}
