/*
 * Runs a hidden, click-through WPF window on its own STA thread that hosts a WebView2 page, and
 * uses that page to encode camera frames for captures started through RunAsync. InitializeAsync
 * must succeed first: it builds the window, locks the browser down, serves the page and its module
 * from embedded resources under a private origin, and waits for the document within 30 seconds. In
 * NDI mode, raw frames from the native runtime are copied into shared buffers and posted to the
 * page. In USB mode, the page captures the named camera itself. The captures dictionary, the
 * pending listing and page messages are handled on the window's dispatcher thread, and page
 * replies go to Receive.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MediaBrushes = System.Windows.Media.Brushes;

namespace DORVIDEX.Overlay.Windows;

public sealed partial class NdiCameraCaptureHost : IAsyncDisposable
{
    /// <summary>
    /// The reserved .invalid domain never resolves over the network, so every request to this
    /// origin is answered by the WebResourceRequested handler.
    /// </summary>
    public const string Origin = "https://dorvidex-ndi-camera.invalid";
    /// <summary>
    /// This is the only URL that NavigationStarting lets the browser load.
    /// </summary>
    public const string Document = Origin + "/encode";
    private const string Script = Origin + "/ndi-camera-encode.mjs";
    /// <summary>
    /// MaximumRaw is one 1920x1080 frame at 4 bytes per pixel: 8,294,400 bytes.
    /// </summary>
    private const int MaximumPayload = 2 * 1024 * 1024; private const int MaximumRaw = 1920 * 1080 * 4;
    private readonly NdiNativeRuntime runtime;
    /// <summary>
    /// Keyed by the random operation id made for each RunAsync call, not by source id.
    /// </summary>
    private readonly Dictionary<string, Capture> captures = new(StringComparer.Ordinal);
    /// <summary>
    /// A random 32-hex-digit id sent with every start, stop and raw message.
    /// </summary>
    private readonly string session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The profile folder is fixed by the first InitializeAsync call, and a later call naming
    /// another folder fails.
    /// </summary>
    private string? directory; private bool ready; private bool disposed;
    // USB mode: the page captures the camera that a start names; synthetic gives the browser's fake
    // camera in place of real devices.
    private readonly bool usb; private bool synthetic; private TaskCompletionSource<string>? listing;
    /// <summary>
    /// These are created on the encoder thread and cleared when that thread exits or the window
    /// closes.
    /// </summary>
    private Window? window; private Dispatcher? dispatcher; private WebView2CompositionControl? browser;
    /// <summary>
    /// closed completes when the encoder thread has finished, however it ends. documentReady is
    /// recreated for each page load.
    /// </summary>
    private CoreWebView2Environment? environment; private TaskCompletionSource? closed; private TaskCompletionSource? documentReady;
    /// <summary>
    /// Serializes InitializeAsync against DisposeAsync so that a window is never built and torn
    /// down at the same time.
    /// </summary>
    private readonly SemaphoreSlim initialization = new(1, 1);
    /// <summary>
    /// DisposeAsync cancels this token, which ends the initialization wait, the 30-second deadline
    /// and the lifetime of every running capture.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();

    public NdiCameraCaptureHost() { runtime = new(); }
    public NdiCameraCaptureHost(Func<string, nint> exportsForTests) { runtime = new(exportsForTests); }
    internal NdiCameraCaptureHost(bool usb) : this() => this.usb = usb;
    internal event Action? DevicesChanged;
    /// <summary>
    /// Lists sources through the native runtime, so it works without the window or InitializeAsync.
    /// </summary>
    public Task<string> EnumerateAsync(CancellationToken token) { ObjectDisposedException.ThrowIf(disposed, this); return runtime.EnumerateAsync(token); }
    public Task InitializeAsync(string profileDirectory) => InitializeAsync(profileDirectory, false);
    internal async Task InitializeAsync(string profileDirectory, bool synthetic) {
        // A relative path is rejected before the lock is taken.
        if (!Path.IsPathFullyQualified(profileDirectory)) throw new ArgumentException("encoder-unavailable");
        string profile = Path.GetFullPath(profileDirectory);
        await initialization.WaitAsync(shutdown.Token).ConfigureAwait(false);
        try { ObjectDisposedException.ThrowIf(disposed, this);
            if (directory is not null && directory != profile) throw new InvalidOperationException("encoder-unavailable");
            // A ready host returns at once, so repeat calls are harmless. Otherwise, any window
            // left from a failed or crashed attempt is closed before a new one is built.
            if (ready) return; directory = profile; this.synthetic = synthetic; await CloseWindowAsync().ConfigureAwait(false);
            // One 30-second budget covers both window creation and page load, and it also ends
            // early on dispose.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token); deadline.CancelAfter(TimeSpan.FromSeconds(30));
            try { await CreateWindowAsync(deadline.Token).ConfigureAwait(false);
                await OnThread(() => PrepareAsync(deadline.Token)).ConfigureAwait(false);
                // A deadline that fires just as preparation finishes still counts as failure, and
                // the catch below tears the window down and reports encoder-unavailable.
                deadline.Token.ThrowIfCancellationRequested(); ready = true;
            } catch { await CloseWindowAsync().ConfigureAwait(false); throw new InvalidOperationException("encoder-unavailable"); }
        } finally { initialization.Release(); }
    }
    /// <summary>
    /// The returned task completes when the window raises Loaded, or faults if setup on the thread
    /// throws. closed completes after the thread's finally block, so CloseWindowAsync can wait for
    /// the browser to be disposed.
    /// </summary>
    private Task CreateWindowAsync(CancellationToken token) { var loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); closed = done;
        var thread = new Thread(() => { try { token.ThrowIfCancellationRequested(); dispatcher = Dispatcher.CurrentDispatcher; browser = new() { Focusable = false, IsHitTestVisible = false, DefaultBackgroundColor = System.Drawing.Color.Transparent };
            // The window is 16x16 at the screen origin, fully transparent, with opacity 0 and no
            // taskbar entry: real enough for WebView2 to render, but never seen.
            window = new() { Title = "dorviDex NDI camera encoding", WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = MediaBrushes.Transparent, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, ShowActivated = false, Focusable = false, IsHitTestVisible = false, Width = 16, Height = 16, Left = 0, Top = 0, Opacity = 0, Content = browser };
            window.SourceInitialized += (_, _) => { nint window = new System.Windows.Interop.WindowInteropHelper(this.window).Handle;
                long value = Native.GetWindowLongPtr(window, -20).ToInt64();
                // Index -20 is GWL_EXSTYLE. The mask clears WS_EX_APPWINDOW and sets
                // WS_EX_TOOLWINDOW, WS_EX_TRANSPARENT and WS_EX_NOACTIVATE, keeping the window out
                // of Alt+Tab, focus and hit testing.
                Native.SetWindowLongPtr(window, -20, new(value & ~0x00040000L | 0x00000080L | 0x00000020L | 0x08000000L));
                // Answers WM_NCHITTEST with HTTRANSPARENT (-1) and WM_MOUSEACTIVATE with
                // MA_NOACTIVATE (3), so mouse input neither lands on nor activates the
                // hidden window.
                System.Windows.Interop.HwndSource.FromHwnd(window)!.AddHook((nint handle, int message, nint wp, nint lp, ref bool handled) => { if (message == DirectCompositionNative.WmNcHitTest) { handled = true; return new(DirectCompositionNative.HTTRANSPARENT); } if (message == DirectCompositionNative.WmMouseActivate) { handled = true; return new(DirectCompositionNative.MaNoActivate); } return 0; });
            };
            // Completes the task that CreateWindowAsync returns.
            window.Loaded += (_, _) => loaded.TrySetResult();
            // Closing the window shuts the dispatcher down, which ends Dispatcher.Run and lets the
            // finally block clear ready, dispose the browser and complete closed. If the deadline
            // has already passed by the time Show returns, the window is closed at once.
            window.Closed += (_, _) => dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); window.Show(); if (token.IsCancellationRequested) window.Close(); Dispatcher.Run();
        } catch { loaded.TrySetException(new InvalidOperationException("encoder-unavailable")); } finally { ready = false; try { browser?.Dispose(); browser = null; environment = null; } finally { done.TrySetResult(); } } })
            { IsBackground = true, Name = "DORVIDEX NDI camera encoding" }; thread.SetApartmentState(ApartmentState.STA); thread.Start(); return loaded.Task.WaitAsync(token);
    }
    /// <summary>
    /// ExclusiveUserDataFolderAccess keeps other processes from sharing this profile. Synthetic
    /// mode adds the flag that replaces real devices with the browser's fake camera.
    /// </summary>
    private async Task PrepareAsync(CancellationToken token) { environment = await CoreWebView2Environment.CreateAsync(null, directory, new() { ExclusiveUserDataFolderAccess = true, AdditionalBrowserArguments = synthetic ? "--use-fake-device-for-media-stream" : null }).WaitAsync(token);
        await browser!.EnsureCoreWebView2Async(environment).WaitAsync(token); var core = browser.CoreWebView2; var settings = core.Settings;
        settings.AreDefaultContextMenusEnabled = false; settings.AreBrowserAcceleratorKeysEnabled = false;
        settings.AreDefaultScriptDialogsEnabled = false; settings.AreDevToolsEnabled = false; settings.IsStatusBarEnabled = false; settings.IsZoomControlEnabled = false;
        settings.AreHostObjectsAllowed = false; settings.IsWebMessageEnabled = true; core.IsMuted = true;
        // The camera is allowed for this origin only in USB mode, and the microphone is always
        // denied. The PermissionRequested handler below applies the same rule to requests made at
        // run time.
        await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Camera, Origin, usb ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny);
        await core.Profile.SetPermissionStateAsync(CoreWebView2PermissionKind.Microphone, Origin, CoreWebView2PermissionState.Deny);
        core.PermissionRequested += (_, e) => e.State = usb && e.PermissionKind == CoreWebView2PermissionKind.Camera ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
        core.NewWindowRequested += (_, e) => e.Handled = true; core.DownloadStarting += (_, e) => e.Cancel = true;
        // The page can never navigate away from Document, since every other URI is cancelled.
        core.NavigationStarting += (_, e) => { if (e.Uri != Document) e.Cancel = true; };
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        // Every request is intercepted. Only Document and Script map to the embedded resources
        // DORVIDEX.NdiCameraEncode.html and .mjs, and anything else gets a 404. The headers forbid
        // caching and sniffing, and the camera permission policy is (self) only in USB mode.
        core.WebResourceRequested += (_, e) => { string? name = e.Request.Uri == Document ? "html" : e.Request.Uri == Script ? "mjs" : null; var stream = name is null ? null : typeof(NdiCameraCaptureHost).Assembly.GetManifestResourceStream("DORVIDEX.NdiCameraEncode." + name); var headers = "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nPermissions-Policy: camera=" + (usb ? "(self)" : "()") + ", microphone=()\r\n";
            if (stream is null) { e.Response = environment.CreateWebResourceResponse(null, 404, "Not Found", headers); return; }
            // The HTML's content security policy allows scripts only from the same origin and
            // blocks network connections, frames, plugins, form posts and embedding.
            headers += name == "html" ? "Content-Type: text/html; charset=utf-8\r\nContent-Security-Policy: default-src 'none'; script-src 'self'; connect-src 'none'; frame-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'\r\n" : "Content-Type: text/javascript; charset=utf-8\r\n";
            e.Response = environment.CreateWebResourceResponse(stream, 200, "OK", headers); };
        // Created before Navigate so that the failure handlers below always have a task to fault.
        documentReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        core.NavigationCompleted += (_, e) => { if (!e.IsSuccess) documentReady.TrySetException(new InvalidOperationException("encoder-unavailable")); };
        // A browser process failure clears ready, fails every capture and any pending listing, and
        // aborts a page load still in progress. A later InitializeAsync with the same folder then
        // builds a new window.
        core.ProcessFailed += (_, _) => { ready = false; FailAll(); documentReady.TrySetException(new InvalidOperationException("encoder-unavailable")); };
        core.WebMessageReceived += (_, e) => Receive(e.Source, e.WebMessageAsJson); core.Navigate(Document);
        await documentReady.Task.WaitAsync(token); }
    /// <summary>
    /// Runs the action on the encoder thread and unwraps its inner task. Once the dispatcher is
    /// gone or shutting down, it fails with encoder-unavailable instead of queueing the action.
    /// </summary>
    private Task OnThread(Func<Task> action) => dispatcher is { HasShutdownStarted: false } value ? value.InvokeAsync(action).Task.Unwrap() : Task.FromException(new InvalidOperationException("encoder-unavailable"));
    /// <summary>
    /// Does nothing while the browser has no CoreWebView2, before setup or after disposal.
    /// </summary>
    private void Post(object value) { if (browser?.CoreWebView2 is { } core) core.PostWebMessageAsJson(JsonSerializer.Serialize(value)); }
    /// <summary>
    /// USB mode: the page lists the video inputs as a JSON array of id and name. Callers that ask
    /// while a list is pending share its answer.
    /// </summary>
    internal async Task<string> EnumerateDevicesAsync(CancellationToken token) { ObjectDisposedException.ThrowIf(disposed, this); if (!ready) throw new InvalidOperationException("encoder-unavailable"); Task<string>? list = null;
        // Only the first caller creates listing and posts "enumerate". Later callers take the same
        // task until the page answers or FailAll clears it. A caller's token ends only that
        // caller's wait, not the shared listing.
        await OnThread(() => { if (listing is null) { listing = new(TaskCreationOptions.RunContinuationsAsynchronously); Post(new { type = "enumerate" }); } list = listing.Task; return Task.CompletedTask; }).ConfigureAwait(false);
        return await list!.WaitAsync(token).ConfigureAwait(false); }
    /// <summary>
    /// Accepts exactly 32 lowercase hex digits, the same shape as Guid.ToString("N"). Uppercase
    /// letters or a 31-character value are rejected.
    /// </summary>
    private static bool Nonce(string? value) => value is { Length: 32 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    public async Task RunAsync(string sourceId, long owner, string sourceName, Action<byte[], bool, uint> frame, Action<string, string?> state, CancellationToken token) {
        // Validation runs before any thread hop: owner must be positive, and the name must be 1 to
        // 1024 characters with no control characters.
        if (!Nonce(sourceId) || owner <= 0 || sourceName is not { Length: > 0 and <= 1024 } || sourceName.Any(char.IsControl)) throw new ArgumentException("ndi-source-not-found");
        ArgumentNullException.ThrowIfNull(frame); ArgumentNullException.ThrowIfNull(state); token.ThrowIfCancellationRequested(); if (!ready) throw new InvalidOperationException("encoder-unavailable");
        Capture capture = new(Guid.NewGuid().ToString("N"), sourceId, owner, frame, state);
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token, shutdown.Token);
        try { Task? receiving = null;
            // The limit check and the Add below run in one dispatcher call, so two callers cannot
            // both slip past the limit of 16 captures or the one-capture-per-source rule.
            try { await OnThread(() => { token.ThrowIfCancellationRequested(); lifetime.Token.ThrowIfCancellationRequested(); if (captures.Count >= 16 || captures.Values.Any(value => value.Source == sourceId)) throw new InvalidOperationException("ndi-source-busy");
                // The device name is sent only in USB mode, and owner travels as an
                // invariant-culture string.
                captures.Add(capture.Operation, capture); Post(new { type = "start", session, operation = capture.Operation, source = sourceId, owner = owner.ToString(CultureInfo.InvariantCulture), device = usb ? sourceName : null }); return Task.CompletedTask; }).ConfigureAwait(false);
                token.ThrowIfCancellationRequested(); lifetime.Token.ThrowIfCancellationRequested();
                // In USB mode the page captures the camera, and the capture runs until it stops or is cancelled.
                receiving = usb ? Task.WhenAny(capture.Completed.Task, Task.Delay(Timeout.Infinite, lifetime.Token)) : runtime.ReceiveAsync(sourceName, (data, width, height, timestamp) => QueueRaw(capture, data, width, height, timestamp, token), (value, reason) => {
                    // Reports from the native receiver are ignored once the capture is cancelled
                    // or finished. "disconnected" is reported as "failed" and ends the capture,
                    // "receiving" is swallowed, and any other state is passed on.
                    if (token.IsCancellationRequested || lifetime.IsCancellationRequested || capture.Completed.Task.IsCompleted) return;
                    if (value == "disconnected") { state("failed", reason); capture.Completed.TrySetResult(); }
                    else if (value != "receiving") state(value, reason);
                }, lifetime.Token);
                // The capture ends either when the receive task finishes or when Completed is set
                // by Stop, FailAll or a disconnect.
                await Task.WhenAny(receiving, capture.Completed.Task).ConfigureAwait(false);
                // If Completed won, the receiver is still running, so it is cancelled first. The
                // await below then waits for it to exit and rethrows its error, if any.
                if (!receiving.IsCompleted) await lifetime.CancelAsync().ConfigureAwait(false);
                await receiving.ConfigureAwait(false);
            } finally {
                // Cleanup always runs in the same order: cancel, wait out the receiver while
                // ignoring its errors, then post stop and release the buffer on the encoder thread
                // if that thread is still alive.
                await lifetime.CancelAsync().ConfigureAwait(false);
                if (receiving is not null) { try { await receiving.ConfigureAwait(false); } catch { } }
                if (dispatcher is { HasShutdownStarted: false } value) { try { await OnThread(() => { Stop(capture); return Task.CompletedTask; }).ConfigureAwait(false); } catch { } }
            }
        } finally { lifetime?.Dispose(); }
    }
    /// <summary>
    /// A frame is dropped unless width is 1 to 1920, height is 1 to 1080, length is exactly
    /// width*height*4 (1280x720 gives 3,686,400 bytes) and the timestamp lies in 0 to 2^53-1, the
    /// largest integer a JavaScript number holds exactly. RawPending lets only one frame per
    /// capture be queued. After a successful post it stays 1, and each drop path below resets it to
    /// 0.
    /// </summary>
    private void QueueRaw(Capture capture, byte[] data, int width, int height, long timestamp, CancellationToken token) { if (token.IsCancellationRequested || shutdown.IsCancellationRequested || capture.Completed.Task.IsCompleted || width is < 1 or > 1920 || height is < 1 or > 1080 || data.Length != width * height * 4 || data.Length > MaximumRaw || timestamp is < 0 or > 9007199254740991 || Interlocked.CompareExchange(ref capture.RawPending, 1, 0) != 0) return; var value = dispatcher; if (value is null || value.HasShutdownStarted) { Volatile.Write(ref capture.RawPending, 0); return; }
        // On the encoder thread, the capture must still be the exact object registered under its
        // operation id. Otherwise, a stopped capture could post into a freed buffer.
        _ = value.InvokeAsync(() => { if (token.IsCancellationRequested || shutdown.IsCancellationRequested || capture.Completed.Task.IsCompleted || !captures.TryGetValue(capture.Operation, out var active) || !ReferenceEquals(active, capture)) { Volatile.Write(ref capture.RawPending, 0); return; }
            // Timestamps must strictly increase, starting above the initial -1. The sequence stops
            // at uint.MaxValue instead of wrapping to 0.
            try { if (timestamp <= capture.Timestamp || capture.RawSequence == uint.MaxValue) { Volatile.Write(ref capture.RawPending, 0); return; }
                // The shared buffer is reused while the frame size stays the same, and is replaced
                // when the resolution changes.
                if (capture.Buffer is null || (long)capture.Buffer.Size != data.Length) { capture.Buffer?.Dispose(); capture.Buffer = environment!.CreateSharedBuffer((ulong)data.Length); }
                // The first frame gets sequence 1, because the counter is incremented before use.
                Marshal.Copy(data, 0, capture.Buffer.Buffer, data.Length); uint sequence = ++capture.RawSequence; capture.Timestamp = timestamp;
                // The page receives the buffer read-only, along with JSON naming the session,
                // operation, source, owner, sequence, size and timestamp, so it can match the
                // buffer to its capture.
                browser!.CoreWebView2.PostSharedBufferToScript(capture.Buffer, CoreWebView2SharedBufferAccess.ReadOnly, JsonSerializer.Serialize(new { type = "raw", session, operation = capture.Operation, source = capture.Source, owner = capture.Owner.ToString(CultureInfo.InvariantCulture), sequence, width, height, timestamp }));
            } catch { try { capture.State("failed", "encoder-unavailable"); } catch { } Stop(capture); } }); }
    /// <summary>
    /// Removing from the dictionary makes Stop idempotent, since only the first call posts "stop".
    /// Completing Completed is what wakes the waiting RunAsync.
    /// </summary>
    private void Stop(Capture capture) { if (!captures.Remove(capture.Operation)) return; try { Post(new { type = "stop", session, operation = capture.Operation, source = capture.Source, owner = capture.Owner.ToString(CultureInfo.InvariantCulture) }); } catch { } try { capture.Buffer?.Dispose(); } finally { capture.Buffer = null; capture.Completed.TrySetResult(); } }
    /// <summary>
    /// Clearing listing lets the next EnumerateDevicesAsync post a fresh request. The captures are
    /// copied to an array because Stop removes entries while they are being iterated.
    /// </summary>
    private void FailAll() { listing?.TrySetException(new InvalidOperationException("encoder-unavailable")); listing = null; foreach (var capture in captures.Values.ToArray()) { try { capture.State("failed", "encoder-unavailable"); } catch { } Stop(capture); } }
    /// <summary>
    /// Fails the captures, disposes the browser and closes the window on its own thread. It then
    /// waits up to 5 seconds for the thread to finish and clears the shared state even if that wait
    /// times out.
    /// </summary>
    private async Task CloseWindowAsync() { var value = dispatcher; var done = closed; if (value is { HasShutdownStarted: false }) { try { await value.InvokeAsync(() => { FailAll(); browser?.Dispose(); browser = null; window?.Close(); window = null; }).Task.ConfigureAwait(false); } catch { } }
        if (done is not null) { try { await done.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch (TimeoutException) { } }
        ready = false; dispatcher = null; closed = null; }
    /// <summary>
    /// Cancelling shutdown before taking the lock lets a blocked InitializeAsync give up its wait,
    /// so the lock can be acquired. The native runtime is disposed only after the window has
    /// closed, and a second call returns at once.
    /// </summary>
    public async ValueTask DisposeAsync() { if (disposed) return; disposed = true; var cancellation = shutdown.CancelAsync(); await initialization.WaitAsync().ConfigureAwait(false); try { await CloseWindowAsync().ConfigureAwait(false); } finally { initialization.Release(); } try { await cancellation.ConfigureAwait(false); await runtime.DisposeAsync().ConfigureAwait(false); } finally { shutdown.Dispose(); } }
    /// <summary>
    /// Holds the per-call state of one RunAsync: its ids, callbacks, completion signal and
    /// raw-frame bookkeeping.
    /// </summary>
    private sealed class Capture(string operation, string source, long owner, Action<byte[], bool, uint> frame, Action<string, string?> state) { internal readonly string Operation = operation, Source = source; internal readonly long Owner = owner; internal readonly Action<byte[], bool, uint> Frame = frame;
        internal readonly Action<string, string?> State = state; internal readonly TaskCompletionSource Completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Timestamp starts at -1 so that a first frame stamped 0 is accepted.
        /// </summary>
        internal CoreWebView2SharedBuffer? Buffer; internal int RawPending; internal uint RawSequence, RawAcknowledged, Sequence; internal long Timestamp = -1; }
    /// <summary>
    /// Declares the pointer-sized user32 window-long calls used to change the window's extended
    /// styles.
    /// </summary>
    private static class Native { [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] internal static extern nint GetWindowLongPtr(nint window, int index); [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] internal static extern nint SetWindowLongPtr(nint window, int index, nint value); }
}
