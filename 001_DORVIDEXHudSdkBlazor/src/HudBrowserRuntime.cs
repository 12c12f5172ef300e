/*
 * Connects a HUD session to a browser JavaScript module. It imports the module, starts it with a
 * .NET callback reference, takes a first clock sample, then sends each non-null view state from
 * the session to the module as JSON. Clock samples come from that first sample, a 15-second
 * refresh loop and JS-invoked ClockChanged pushes. Each sample goes through ApplyClock, which
 * updates the HudClock, points the render clock at it and raises Changed when readiness flips.
 * DisposeAsync sets disposed first so in-flight work returns early, then awaits the pending tasks
 * before releasing the module.
 */
using System.Text.Json;
using Microsoft.JSInterop;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk.Blazor;
public sealed class HudBrowserRuntime<TOptions>(HudSession<TOptions> session,IJSRuntime js,HudClock clock,HudRenderClock renderClock,DORVIDEX.Hud.Sdk.Diagnostics.HudPerformanceMetrics metrics) : IAsyncDisposable
{
    readonly CancellationTokenSource stop=new();
    readonly SemaphoreSlim bridgeGate=new(1,1);
    readonly object startGate=new(),clockGate=new();
    HudSession<TOptions> session=session;
    IJSRuntime js=js;
    HudClock clock=clock;
    HudRenderClock renderClock=renderClock;
    DORVIDEX.Hud.Sdk.Diagnostics.HudPerformanceMetrics metrics=metrics;
    IJSObjectReference? module;
    DotNetObjectReference<HudBrowserRuntime<TOptions>>? reference;
    IDisposable? views;
    Task? starting,refresh;
    Task viewWork=Task.CompletedTask;
    int handle;
    bool disposed,publishedClockReady;
    long viewGeneration,clockRevision;
    public bool ClockReady { get { return !disposed && clock.IsSynchronized; } }
    public bool HasSynchronizedClock { get; private set; }
    public string? Error { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// Start runs once and is stored under startGate, so concurrent callers share one task; after
    /// disposal this throws instead.
    /// </summary>
    public Task StartAsync()
    {
        lock (startGate)
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            return starting??=Start();
        }
    }

    async Task Start()
    {
        try
        {
            module=await js.InvokeAsync<IJSObjectReference>("import","./_content/DORVIDEX.Hud.Sdk.Blazor/hud-browser.mjs");
            // DisposeAsync can run during any await here, so each step checks disposed before
            // going on.
            if (disposed) return;
            reference=DotNetObjectReference.Create(this);
            var started=await module.InvokeAsync<BrowserSample>("start",reference);
            handle=started.Handle;
            if (disposed) return;
            await SampleClock();
            if (disposed) return;
            views=session.Observe(state=>state.View,view=>
            {
                // The generation is bumped even for a null view, so an older queued view still
                // sees a newer generation and is not sent.
                var generation=++viewGeneration;
                if (view is not null)
                    viewWork=ApplyViewAfter(viewWork,view,generation);
            },null,true);
            if (metrics.Enabled)
                session.ProcessingMeasured=Measured;
            await session.StartAsync(stop.Token);
            // The refresh loop starts only after the session started without throwing.
            refresh=RefreshClock();
        }
        catch (Exception error) when (error is JSException or InvalidOperationException or TaskCanceledException)
        {
            if (!disposed)
            {
                Error=error.Message;
                Changed?.Invoke();
            }
        }
    }

    /// <summary>
    /// Chaining on the previous task sends applyView calls one at a time and in order. If views 3
    /// and 4 arrive quickly, view 3's task finds viewGeneration is 4 after its wait and returns, so
    /// only view 4 is sent.
    /// </summary>
    async Task ApplyViewAfter(Task previous,HudViewStateV3 view,long generation)
    {
        try
        {
            await previous;
            if (disposed || generation!=viewGeneration || module is null) return;
            await module.InvokeVoidAsync("applyView",JsonSerializer.SerializeToElement(view,HudSdkJson.Default.HudViewStateV3));
        }
        catch (JSException error)
        {
            if (!disposed)
            {
                Error=error.Message;
                Changed?.Invoke();
            }
        }
        catch (ObjectDisposedException) when (disposed) { }
    }

    async Task RefreshClock()
    {
        // The first tick comes 15 seconds after the loop starts; the first sample was already
        // taken in Start.
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(15));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                await bridgeGate.WaitAsync(stop.Token);
                try
                {
                    if (module is null||disposed) return;
                    await SampleClock();
                }
                finally { bridgeGate.Release(); }
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (JSException error)
        {
            if (!disposed)
            {
                clock.Invalidate();
                renderClock.SetSource(clock);
                Error=error.Message;
                Changed?.Invoke();
            }
        }
    }

    async Task SampleClock()
    {
        var activeModule=module;
        if (activeModule is null || disposed) return;
        HudClockRequest request;
        long revision;
        lock (clockGate)
        {
            request=clock.BeginSynchronization();
            // The revision is captured before the await; if ClockChanged bumps clockRevision
            // meanwhile, ApplyClock drops this older sample.
            revision=clockRevision;
        }
        var sample=await activeModule.InvokeAsync<BrowserSample>("sample");
        ApplyClock(sample,request,revision);
    }

    void ApplyClock(BrowserSample sample,HudClockRequest request,long revision)
    {
        bool changed;
        lock (clockGate)
        {
            if (disposed || revision!=clockRevision) return;
            // A sample that is not ready, or whose milliseconds are NaN or infinite, invalidates
            // the clock.
            if (!sample.Ready || !double.IsFinite(sample.UnixMilliseconds))
            {
                clock.Invalidate();
            }
            else
            {
                // AddMilliseconds throws ArgumentOutOfRangeException for values outside the
                // DateTimeOffset range, and that case also invalidates the clock.
                try { clock.TrySynchronize(new HudClockSample(DateTimeOffset.UnixEpoch.AddMilliseconds(sample.UnixMilliseconds)),request,clock.GetTimestamp()); }
                catch (ArgumentOutOfRangeException) { clock.Invalidate(); }
            }
            var ready=clock.IsSynchronized;
            // HasSynchronizedClock stays true once any sample has succeeded; only DisposeAsync
            // resets it.
            if (ready) HasSynchronizedClock=true;
            // Changed fires only on a readiness flip: ready followed by ready raises nothing.
            changed=publishedClockReady!=ready;
            publishedClockReady=ready;
        }
        // Both calls run outside clockGate, so handlers never run while the lock is held.
        renderClock.SetSource(clock);
        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Called from JavaScript; bumping clockRevision makes this pushed sample win over any
    /// SampleClock still awaiting its result.
    /// </summary>
    [JSInvokable]
    public Task ClockChanged(BrowserSample sample)
    {
        HudClockRequest request;
        long revision;
        lock (clockGate)
        {
            if (disposed) return Task.CompletedTask;
            revision=++clockRevision;
            request=clock.BeginSynchronization();
        }
        ApplyClock(sample,request,revision);
        return Task.CompletedTask;
    }

    void Measured(HudProcessingMeasurement measurement)
    {
        // A null phase is recorded as "Unknown"; any stage other than Deserialize is labelled
        // "reducer".
        metrics.SetContext(measurement.SessionId,measurement.RoundNumber,measurement.Phase?.ToString()??"Unknown");
        metrics.RecordElapsed(measurement.Stage==HudProcessingStage.Deserialize ? "deserialize":"reducer",measurement.Milliseconds);
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns here; bumping clockRevision rejects any sample still in flight.
        lock (clockGate)
        {
            if (disposed) return;
            disposed=true;
            HasSynchronizedClock=false;
            clock.Invalidate();
            ++clockRevision;
        }
        stop.Cancel();
        views?.Dispose();
        // The bump makes queued view work skip applyView.
        ++viewGeneration;
        await session.DisposeAsync();
        await renderClock.DisposeAsync();
        if (starting is not null) await starting;
        if (refresh is not null) await refresh;
        await viewWork;
        if (module is not null)
        {
            try
            {
                // A handle of 0 means start never returned one, so there is nothing to dispose on
                // the JS side.
                if (handle!=0) await module.InvokeVoidAsync("dispose",handle);
                await module.DisposeAsync();
            }
            catch (JSException) { }
            catch (JSDisconnectedException) { }
        }
        reference?.Dispose();
        stop.Dispose();
        bridgeGate.Dispose();
    }
    /// <summary>
    /// Returned by the module's start and sample calls and passed to ClockChanged.
    /// </summary>
    public sealed record BrowserSample(int Handle,bool Ready,double UnixMilliseconds);
}
