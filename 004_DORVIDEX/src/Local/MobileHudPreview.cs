/*
 * Runs one live preview of an installed HUD package at a time, through a renderer supplied by
 * Bind, and turns its captures into base64 PNG frames for a mobile client. OpenAsync checks the
 * selection, stops whatever the renderer showed before and opens the HUD URL. FrameAsync then
 * serves throttled, validated captures for the returned id until CloseAsync, StopAsync, an idle
 * sweep, a library change or disposal ends the session. stateGate guards current, generation,
 * binding and disposed, while renderGate serialises every renderer call and the rendered field.
 * Each Open, Close and Stop bumps generation, so an older request still waiting on renderGate
 * gives up.
 */
using System.Buffers.Binary;
using Microsoft.Extensions.Hosting;
using DORVIDEX.Live.Client;

namespace DORVIDEX.Local;

public sealed class MobileHudPreview : IAsyncDisposable {
    /// <summary>
    /// A ready session that is not asked for a frame within this span is refused by FrameAsync and
    /// closed by the one-second sweep.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);
    public const int Width = 1920, Height = 1080, IntervalMs = 250, MaximumPngBytes = 12 * 1024 * 1024;

    private readonly HudPackageStore packages;
    private readonly CastLibraryStore library;
    private readonly LocalSettings settings;
    private readonly StreamDeckControl control;
    private readonly TimeProvider clock;
    private readonly CancellationTokenRegistration stopping;
    private readonly Task expiry;
    private readonly SemaphoreSlim renderGate = new(1, 1);
    private readonly object stateGate = new();
    private readonly CancellationTokenSource lifetime = new();
    private Renderer? binding;
    /// <summary>
    /// current is the session clients may use; rendered is the one the renderer actually has open,
    /// read and written only while renderGate is held, so the two can differ during a switch.
    /// </summary>
    private Session? current, rendered;
    /// <summary>
    /// Bumped by every Open, Close and Stop; a request compares it with the value it claimed to
    /// notice that it was superseded.
    /// </summary>
    private long generation;
    private bool disposed;

    public MobileHudPreview(HudPackageStore packages, CastLibraryStore library, LocalSettings settings,
        StreamDeckControl control, IHostApplicationLifetime? hostLifetime = null, TimeProvider? clock = null) {
        this.packages = packages; this.library = library; this.settings = settings; this.control = control;
        this.clock = clock ?? TimeProvider.System; control.HudPreviewCapability = () => Capability;
        // Without a host lifetime, stopping is the default registration, whose Dispose does
        // nothing; the host stop handler swallows every error because nothing awaits it.
        library.Changed += LibraryChanged; stopping = hostLifetime?.ApplicationStopping.Register(() => _ = StopSafely()) ?? default;
        expiry = ExpireLoop();
    }
    /// <summary>
    /// True only after Bind and before disposal; the constructor hands this property to control so
    /// the deck can report it.
    /// </summary>
    public MobileHudPreviewCapability Capability { get { lock (stateGate) return new(!disposed && binding is not null, Width, Height, IntervalMs); } }
    public void Bind(Func<Uri, CancellationToken, Task> open, Func<CancellationToken, Task<byte[]>> capture, Func<Task> stop) {
        ArgumentNullException.ThrowIfNull(open); ArgumentNullException.ThrowIfNull(capture); ArgumentNullException.ThrowIfNull(stop);
        // A later Bind replaces the renderer for new sessions only; an open session keeps the
        // Renderer it was created with.
        lock (stateGate) { ObjectDisposedException.ThrowIf(disposed, this); binding = new(open, capture, stop); }
    }

    /// <summary>
    /// 409 asks the client to pick HUD and view again; 502 means the renderer gave no usable image.
    /// </summary>
    private static MobileHudPreviewException Changed() => new(409, "HUD-Vorschau nicht mehr gültig. HUD und Ansicht erneut auswählen.");
    private static MobileHudPreviewException Failed() => new(502, "Die HUD-Vorschau konnte kein aktuelles Bild liefern.");
    /// <summary>
    /// Fails unless the deck context still matches and exactly one installed package has this id
    /// and version. A package whose compatibility report says incompatible throws that report's own
    /// message instead of the generic conflict.
    /// </summary>
    private InstalledHud Resolve(MobileHudPreviewOpen target) {
        if (!control.MatchesContext(target.InstanceId, target.WorkspaceId)) throw Changed();
        var package = packages.List().SingleOrDefault(p => p.Manifest.Id == target.HudId && p.Manifest.Version == target.Version);
        if (package is not null) {
            var compatibility = packages.Compatibility(target.HudId, target.Version);
            if (compatibility is not null && !compatibility.IsCompatible)
                throw new MobileHudPreviewException(409, compatibility.Message);
        }
        if (package is null || !packages.MayStart(target.HudId, target.Version)) throw Changed();
        // A null route is always rejected. For the lhm runtime the route must be empty; otherwise
        // it must be empty or equal one subview route, so a route of "/x" needs a subview
        // declaring "/x".
        if (target.Route is null || (package.Manifest.Runtime == "lhm"
                ? target.Route.Length != 0
                : target.Route.Length != 0 && !package.Manifest.Subviews.Any(v => v.Route == target.Route))) throw Changed();
        return package;
    }
    private static MobileHudPreviewOpen Selection(Session session) => new(session.Target.InstanceId, session.Target.WorkspaceId,
        session.Target.HudId, session.Target.Version, session.Target.Route);
    /// <summary>
    /// Called after every await in Open and Frame, since a close, a newer open or a package change
    /// can happen while waiting.
    /// </summary>
    private void Validate(Session session) {
        lock (stateGate) {
            if (disposed || current != session || session.Cancellation.IsCancellationRequested) throw Changed();
        }
        Resolve(Selection(session));
    }
    private void Retire(Session? session) {
        if (session is null) return;
        // The source may already have been disposed by StopRendered, so cancelling a finished
        // session is harmless.
        try { session.Cancellation.Cancel(); } catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Only a context change closes the preview here; package state is left to Resolve and the
    /// sweep.
    /// </summary>
    private void LibraryChanged() {
        Session? value; lock (stateGate) value = current;
        if (value is not null && !control.MatchesContext(value.Target.InstanceId, value.Target.WorkspaceId))
            _ = CloseSafely(value.Target.Id);
    }
    private async Task CloseSafely(string id) { try { await CloseAsync(id).ConfigureAwait(false); } catch (Exception) { } }
    private async Task StopSafely() { try { await StopAsync().ConfigureAwait(false); } catch (Exception) { } }
    /// <summary>
    /// The caller must hold renderGate. rendered is cleared first, and the finally ends the package
    /// use and disposes the token source even when Stop throws, so a failing renderer is not
    /// stopped twice.
    /// </summary>
    private async Task StopRendered() {
        var previous = rendered; rendered = null;
        if (previous is null) return;
        try { await previous.Renderer.Stop().ConfigureAwait(false); }
        finally { packages.EndUse(previous.Use); previous.Cancellation.Dispose(); }
    }

    public async Task<MobileHudPreviewTarget> OpenAsync(MobileHudPreviewOpen selection, CancellationToken token = default) {
        if (selection is null) throw Changed();
        // An early check before claiming a generation, so a bad selection does not disturb a
        // running preview.
        Resolve(selection);
        Renderer renderer; long requestGeneration; Session? previous;
        lock (stateGate) {
            if (disposed || binding is null) throw new MobileHudPreviewException(503, "HUD-Vorschau auf diesem dorviDex-PC nicht verfügbar.");
            // The old session is dropped and retired right away so its pending frames fail fast,
            // before the gate is free.
            renderer = binding; previous = current; current = null; requestGeneration = ++generation;
        }
        Retire(previous); await renderGate.WaitAsync().ConfigureAwait(false);
        Session? fresh = null;
        try {
            // Another Open, Close or Stop arrived while this one waited; the later request wins.
            lock (stateGate) { if (disposed || generation != requestGeneration) throw Changed(); }
            await StopRendered().ConfigureAwait(false);
            // Checked again because the package or context may have changed during the wait.
            var package = Resolve(selection); token.ThrowIfCancellationRequested();
            var target = new MobileHudPreviewTarget(Guid.NewGuid().ToString("N"), selection.InstanceId, selection.WorkspaceId,
                selection.HudId, selection.Version, selection.Route, Width, Height, IntervalMs);
            // BeginUse marks the package as in use; every failure path past here must call EndUse,
            // either directly or through StopRendered.
            fresh = new Session(target, requestGeneration, renderer, packages.BeginUse(selection.HudId, selection.Version));
            lock (stateGate) {
                if (disposed || generation != requestGeneration) { packages.EndUse(fresh.Use); fresh.Cancellation.Dispose(); throw Changed(); }
                current = fresh;
            }
            // Set before the renderer opens so the catch block also stops a half-opened page.
            rendered = fresh;
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token, fresh.Cancellation.Token);
            // lhm packages load from a fixed compatibility path with no route; others append the
            // chosen route to the package URL.
            var path = package.Manifest.Runtime == "lhm"
                ? $"compat/huds/{selection.HudId}/{selection.Version}/?isProd=1"
                : package.UrlPath + selection.Route;
            await renderer.Open(new Uri(settings.BaseUrl + path), combined.Token).ConfigureAwait(false);
            combined.Token.ThrowIfCancellationRequested(); Validate(fresh);
            lock (stateGate) {
                if (current != fresh || generation != requestGeneration) throw Changed();
                // Only from here can FrameAsync accept the id; LastAccess starts the idle clock.
                fresh.Ready = true; fresh.LastAccess = clock.GetUtcNow();
            }
            return target;
        } catch (Exception) {
            if (fresh is not null) {
                lock (stateGate) { if (current == fresh) current = null; }
                Retire(fresh);
            }
            // Stops whatever the renderer holds: the failed fresh session or, when this request
            // failed before reaching its own StopRendered, the previous page.
            await StopRendered().ConfigureAwait(false);
            throw;
        } finally { renderGate.Release(); }
    }
    /// <summary>
    /// Any failure, including a cancelled caller token or a rejected image, ends the whole session,
    /// so the client must open again.
    /// </summary>
    public async Task<MobileHudPreviewFrame> FrameAsync(string id, CancellationToken token = default) {
        Session session; lock (stateGate) {
            session = current ?? throw Changed();
            if (!session.Ready || session.Target.Id != id) throw Changed();
            // Asking for a frame refreshes LastAccess, so a client polling more often than every
            // 20 seconds keeps the preview alive.
            if (clock.GetUtcNow() - session.LastAccess >= IdleTimeout) throw Changed();
            session.LastAccess = clock.GetUtcNow();
        }
        using var combined = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token, session.Cancellation.Token);
        await renderGate.WaitAsync(combined.Token).ConfigureAwait(false);
        try {
            Validate(session);
            // Throttles captures to one per IntervalMs: if the last capture was 100 ms ago, this
            // waits 150 ms. The first frame finds LastCapture at its default and does not wait.
            var wait = TimeSpan.FromMilliseconds(IntervalMs) - (clock.GetUtcNow() - session.LastCapture);
            if (wait > TimeSpan.Zero) await Task.Delay(wait, combined.Token).ConfigureAwait(false);
            Validate(session);
            var png = await session.Renderer.Capture(combined.Token).ConfigureAwait(false); combined.Token.ThrowIfCancellationRequested(); Validate(session);
            // Requires the PNG signature, an IHDR chunk type at offset 12, and big-endian width
            // and height at offsets 16 and 20 equal to 1920 and 1080; 24 bytes is the least that
            // covers these fields.
            if (png is null || png.Length < 24 || png.Length > MaximumPngBytes
                || !png.AsSpan(0, 8).SequenceEqual((byte[])[137, 80, 78, 71, 13, 10, 26, 10]) || !png.AsSpan(12, 4).SequenceEqual("IHDR"u8)
                || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(16, 4)) != Width || BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(20, 4)) != Height) throw Failed();
            var data = Convert.ToBase64String(png); Validate(session);
            lock (stateGate) {
                // Checked again under the lock so a frame never carries the data of a session
                // closed meanwhile; Sequence is 1 on the first frame.
                if (!ReferenceEquals(current, session) || session.Cancellation.IsCancellationRequested) throw Changed();
                var at = clock.GetUtcNow(); session.LastCapture = at; var target = session.Target;
                return new MobileHudPreviewFrame(target.Id, target.InstanceId, target.WorkspaceId, target.HudId, target.Version, target.Route,
                    ++session.Sequence, at, data, Width, Height);
            }
        }
        catch (Exception) {
            lock (stateGate) { if (current == session) current = null; }
            Retire(session); if (rendered == session) await StopRendered().ConfigureAwait(false); throw;
        }
        finally { renderGate.Release(); }
    }
    /// <summary>
    /// A stale id is ignored. Bumping generation also makes a waiting Open fail, and the renderer
    /// is only stopped if it still shows this session.
    /// </summary>
    public async Task CloseAsync(string id) {
        Session? value; lock (stateGate) { value = current; if (value is null || value.Target.Id != id) return; current = null; generation++; }
        Retire(value); await renderGate.WaitAsync().ConfigureAwait(false);
        try { if (rendered == value) await StopRendered().ConfigureAwait(false); }
        finally { renderGate.Release(); }
    }
    public async Task StopAsync() {
        Session? value; long requestGeneration; lock (stateGate) { value = current; current = null; requestGeneration = ++generation; }
        Retire(value); await renderGate.WaitAsync().ConfigureAwait(false);
        // If a newer Open claimed a generation meanwhile, that Open stops the renderer itself, so
        // this returns without touching it.
        try { lock (stateGate) { if (generation != requestGeneration) return; } await StopRendered().ConfigureAwait(false); }
        finally { renderGate.Release(); }
    }
    /// <summary>
    /// Only ready sessions are swept; one still opening is left to OpenAsync.
    /// </summary>
    internal async Task SweepExpiredAsync() {
        Session? value; lock (stateGate) value = current;
        if (value is null || !value.Ready) return;
        if (clock.GetUtcNow() - value.LastAccess >= IdleTimeout || !control.MatchesContext(value.Target.InstanceId, value.Target.WorkspaceId)
            || !packages.MayStart(value.Target.HudId, value.Target.Version)) await CloseAsync(value.Target.Id).ConfigureAwait(false);
    }
    private async Task ExpireLoop() {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // Sweep errors are swallowed so one failure does not end the loop; it stops when lifetime
        // is cancelled.
        try { while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false)) { try { await SweepExpiredAsync().ConfigureAwait(false); } catch (Exception) { } } }
        catch (OperationCanceledException) { }
    }
    public async ValueTask DisposeAsync() {
        // Runs once; clearing binding makes Capability false and makes Open fail with 503 from
        // here on.
        lock (stateGate) { if (disposed) return; disposed = true; binding = null; }
        // Cancelling lifetime also cancels the linked tokens of pending opens and frames and ends
        // the expiry loop.
        library.Changed -= LibraryChanged; stopping.Dispose(); lifetime.Cancel();
        Exception? stopFailure = null;
        try { await StopAsync().ConfigureAwait(false); } catch (Exception exception) { stopFailure = exception; }
        try { await expiry.ConfigureAwait(false); } catch (OperationCanceledException) { }
        lifetime.Dispose();
        // A stop failure is rethrown with its original stack, but only after the loop has ended
        // and lifetime is disposed.
        if (stopFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(stopFailure).Throw();
    }
    private sealed record Renderer(Func<Uri, CancellationToken, Task> Open, Func<CancellationToken, Task<byte[]>> Capture, Func<Task> Stop);
    private sealed class Session(MobileHudPreviewTarget target, long generation, Renderer renderer, Guid use) {
        public MobileHudPreviewTarget Target { get; } = target; public long Generation { get; } = generation;
        public Renderer Renderer { get; } = renderer; public Guid Use { get; } = use; public CancellationTokenSource Cancellation { get; } = new();
        /// <summary>
        /// These are changed under stateGate, apart from LastCapture, which FrameAsync also reads
        /// while holding only renderGate.
        /// </summary>
        public DateTimeOffset LastAccess, LastCapture; public long Sequence; public bool Ready;
    }
}
