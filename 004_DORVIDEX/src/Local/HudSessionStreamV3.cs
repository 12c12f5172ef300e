/*
 * Streams one HUD session for an installed v3 package. Watch checks the package, takes a use
 * lease, and then works inside the current workspace. There it subscribes to library and options
 * changes and reads the first item of the panel, view and game sources synchronously to build a
 * revision-1 baseline. After the baseline, three Pump tasks and the Refresh callback feed a
 * bounded channel through Enqueue, and the reader turns each queued Input into a message carrying
 * its previous and next revision. Fail records the first error, completes the channel and cancels
 * the shared lifetime token, and Enforce rethrows that error before each yield.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

/// <summary>One v3 HUD session stream. It yields a baseline, then revisioned updates merged from game
/// snapshots, panel messages, view state and option changes. The session fails when a source ends,
/// the bounded queue overflows or the workspace changes.</summary>
public sealed class HudSessionStreamV3(
    LiveStateStore live,
    HudPanelStore panels,
    HudViewStore views,
    HudPackageStore packages,
    CastLibraryStore library,
    Microsoft.Extensions.Options.IOptionsMonitor<DefaultHudOptions> options)
{
    readonly LiveStateStore liveStore = live;
    readonly HudPanelStore panelStore = panels;
    readonly HudViewStore viewStore = views;
    readonly HudPackageStore packageStore = packages;
    readonly CastLibraryStore libraryStore = library;
    readonly Microsoft.Extensions.Options.IOptionsMonitor<DefaultHudOptions> optionsMonitor = options;

    /// <summary>Sessions currently streaming.</summary>
    public int SubscriberCount => Volatile.Read(in subscribers);

    /// <summary>
    /// Enqueue writes with TryWrite, so a 65th pending input fails the session instead of waiting,
    /// and the Wait full mode never blocks a writer.
    /// </summary>
    public const int Capacity = 64;
    readonly static JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Counts only sessions whose baseline was built; the finally block decrements it only when
    /// counted is set.
    /// </summary>
    int subscribers;

    /// <summary>
    /// Kind names which optional payload is set; Options holds a cloned JsonElement so it outlives
    /// the document it came from.
    /// </summary>
    sealed record Input(
        HudSessionKindV3 Kind,
        LiveSnapshot? Game = null,
        HudPanelMessage? Panel = null,
        HudViewStateV3? View = null,
        JsonElement? Options = null);

    public async IAsyncEnumerable<HudSessionMessageV3> Watch(string id, string version,
        [EnumeratorCancellation] CancellationToken token)
    {
        // SingleOrDefault throws if more than one installed package matches both id and version.
        var installed = packageStore.List().SingleOrDefault(p => p.Manifest.Id == id && p.Manifest.Version == version);
        // The block reason is checked before general availability so the caller gets the specific
        // reason.
        var blocked = packageStore.StartBlockReason(id, version);
        if (blocked is not null) throw new HudV3SyncException(blocked);
        if (installed is null || installed.Manifest.ApiVersion != 3 || !packageStore.MayStart(id, version))
            throw new HudV3SyncException("The requested v3 HUD package is unavailable.");
        var lease = packageStore.BeginUse(id, version);
        // Cancelling lifetime, either through the caller token, Fail or the finally block, stops
        // every source enumerator created with it.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(token);
        var queue = Channel.CreateBounded<Input>(new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            AllowSynchronousContinuations = false,
        });
        // Guards failure, lastOptions and channel writes together, so no input is written after
        // Fail completes the channel.
        var enqueueGate = new object();
        Exception? failure = null;
        IAsyncEnumerator<LiveSnapshot>? games = null;
        IAsyncEnumerator<HudPanelMessage>? panelMessages = null;
        IAsyncEnumerator<HudViewStateV3>? viewMessages = null;
        IDisposable? optionChanges = null;
        string? workspace = null;
        JsonElement lastOptions = default;
        // While initializing is true, Refresh ignores events, because workspace and lastOptions
        // are only set by the baseline callback.
        bool counted = false, initializing = true;
        var producers = new List<Task>();
        var initialReads = new List<Task>();
        void Fail(Exception exception)
        {
            lock (enqueueGate)
            {
                // Only the first failure is kept, and failures after cancellation are dropped, so
                // normal shutdown is not reported as an error.
                if (failure is not null || lifetime.IsCancellationRequested) return;
                failure = exception;
                queue.Writer.TryComplete(exception);
            }
            // Cancel runs registered callbacks synchronously, so it is called after the lock is
            // released.
            lifetime.Cancel();
        }
        void Enqueue(Input input)
        {
            var overflow = false;
            lock (enqueueGate)
            {
                if (failure is not null || lifetime.IsCancellationRequested) return;
                // A full queue fails the session with a reconnect message rather than dropping a
                // single update.
                overflow = !queue.Writer.TryWrite(input);
            }
            if (overflow) Fail(new HudV3SyncException("HUD session backlog exceeded; reconnect for a complete baseline."));
        }
        // Called before every yield. It throws the stored failure, the caller's cancellation, or
        // an error once the package may no longer start.
        void Enforce()
        {
            Exception? current;
            lock (enqueueGate)
            {
                current = failure;
            }
            if (current is not null)
                throw new HudV3SyncException("The HUD session source was interrupted: " + current.Message);
            token.ThrowIfCancellationRequested();
            if (!packageStore.MayStart(id, version))
                throw new HudV3SyncException("HUD access is unavailable.");
        }
        void Refresh()
        {
            try
            {
                libraryStore.InCurrentWorkspace(() =>
                {
                    if (initializing || lifetime.IsCancellationRequested) return true;
                    // The baseline belongs to the captured data directory, so any other directory
                    // ends the session.
                    if (libraryStore.DataDirectory != workspace)
                    {
                        Fail(new HudV3SyncException("The HUD workspace changed; reconnect for a complete baseline."));
                        return true;
                    }
                    var current = JsonSerializer.SerializeToElement(libraryStore.Apply(optionsMonitor.CurrentValue), Json);
                    lock (enqueueGate)
                    {
                        // Comparing and storing under the lock means two concurrent refreshes
                        // cannot both emit the same options; unchanged options emit nothing.
                        if (JsonElement.DeepEquals(lastOptions, current)) return true;
                        lastOptions = current.Clone();
                    }
                    Enqueue(new Input(HudSessionKindV3.Options, Options: current.Clone()));
                    return true;
                });
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }
        void OptionsChanged(DefaultHudOptions _, string __) => Refresh();
        async Task Pump<T>(IAsyncEnumerator<T> source, Func<T, Input> map)
        {
            try
            {
                // A source should run for the whole session, so its normal end counts as a failure
                // unless the session is already cancelled.
                while (await source.MoveNextAsync())
                {
                    if (lifetime.IsCancellationRequested) break;
                    Enqueue(map(source.Current));
                }
                if (!lifetime.IsCancellationRequested)
                    Fail(new IOException("A HUD session source ended."));
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Fail(exception);
            }
        }
        try
        {
            var encoder = new HudV3Encoder();
            HudSessionMessageV3? baseline = null;
            var session = Guid.NewGuid();
            // The baseline carries revision 1, and each later message carries the pair (revision,
            // revision + 1).
            long revision = 1;
            // Subscribe and capture inside the workspace boundary.
            libraryStore.InCurrentWorkspace(() =>
            {
                workspace = libraryStore.DataDirectory;
                libraryStore.Changed += Refresh;
                optionChanges = optionsMonitor.OnChange(OptionsChanged);
                // Seed every source before the baseline.
                panelMessages = panelStore.Watch(id, version, lifetime.Token).GetAsyncEnumerator(lifetime.Token);
                // Each source must hand over its first item synchronously (see First); a pending
                // read aborts the baseline.
                var panel = First(panelMessages, initialReads);
                viewMessages = viewStore.Watch(id, version, lifetime.Token).GetAsyncEnumerator(lifetime.Token);
                var view = First(viewMessages, initialReads);
                lastOptions = JsonSerializer.SerializeToElement(
                    libraryStore.Apply(optionsMonitor.CurrentValue), Json).Clone();
                games = liveStore.WatchV3Snapshots(lifetime.Token).GetAsyncEnumerator(lifetime.Token);
                var first = First(games, initialReads);
                baseline = new HudSessionMessageV3(HudV3Protocol.SchemaVersion, HudSessionKindV3.Snapshot, session, null, revision)
                {
                    Game = encoder.Encode(first),
                    Panel = panel,
                    View = view,
                    Options = lastOptions.Clone(),
                };
                // The baseline is applied to a throwaway HudSessionStateV3, so any exception it
                // raises ends the session before anything is yielded.
                new HudSessionStateV3(id, version).Apply(baseline);
                initializing = false;
                Interlocked.Increment(ref subscribers);
                // Set right after the increment so the finally block decrements exactly once.
                counted = true;
                return true;
            });
            // Each pump continues the enumerator that First already advanced, so the baseline item
            // is not queued again.
            producers.Add(Pump(games, snapshot => new Input(HudSessionKindV3.Game, snapshot)));
            producers.Add(Pump(panelMessages, message => new Input(HudSessionKindV3.Panel, Panel: message)));
            producers.Add(Pump(viewMessages, view => new Input(HudSessionKindV3.View, View: view)));
            Enforce();
            yield return baseline;

            // Waits on the caller token; a channel completed by Fail makes this wait throw the
            // stored exception.
            while (await queue.Reader.WaitToReadAsync(token))
            {
                Enforce();
                while (queue.Reader.TryRead(out var input))
                {
                    Enforce();
                    // Keeps revision + 1 from passing HudV3Protocol.MaximumSafeInteger.
                    if (revision >= HudV3Protocol.MaximumSafeInteger)
                        throw new HudV3SyncException("The HUD session revision limit was reached.");
                    // For the first queued input revision is 1, so the message carries 1 and 2,
                    // and revision then becomes 2.
                    var output = new HudSessionMessageV3(HudV3Protocol.SchemaVersion, input.Kind, session, revision, revision + 1)
                    {
                        Game = input.Game is { } snapshot ? encoder.Encode(snapshot) : null,
                        Panel = input.Panel,
                        View = input.View,
                        Options = input.Options,
                    };
                    revision++;
                    // Checked again after encoding so an output is never yielded once a failure or
                    // revoked access has appeared meanwhile.
                    Enforce();
                    yield return output;
                }
            }
            Enforce();
        }
        finally
        {
            // Cancelling first lets the pumps and any pending initial reads finish before they are
            // awaited.
            lifetime.Cancel();
            optionChanges?.Dispose();
            libraryStore.Changed -= Refresh;
            try
            {
                // Their errors are ignored here because the pumps already reported them through
                // Fail.
                try { await Task.WhenAll(producers.Concat(initialReads)); } catch { }
                Exception? cleanupFailure = null;
                // Records only the first disposal error and keeps disposing the remaining sources.
                async Task Dispose<T>(IAsyncEnumerator<T>? source)
                {
                    if (source is null) return;
                    try { await source.DisposeAsync(); }
                    catch (Exception exception) { cleanupFailure ??= exception; }
                }
                await Dispose(games);
                await Dispose(panelMessages);
                await Dispose(viewMessages);
                // A disposal error surfaces only when the session ended without a failure and
                // without caller cancellation.
                if (cleanupFailure is not null && failure is null && !token.IsCancellationRequested)
                    throw cleanupFailure;
            }
            finally
            {
                if (counted) Interlocked.Decrement(ref subscribers);
                // Always reached, so the lease from BeginUse is released even if cleanup throws.
                packageStore.EndUse(lease);
            }
        }
    }

    /// <summary>
    /// Reads one item and requires MoveNextAsync to have completed successfully already; a source
    /// that ended yields "did not provide its initial state".
    /// </summary>
    static T First<T>(IAsyncEnumerator<T> source, List<Task> initialReads)
    {
        var next = source.MoveNextAsync();
        if (!next.IsCompletedSuccessfully)
        {
            // The pending read is recorded so the finally block awaits it before disposing the
            // enumerator.
            initialReads.Add(next.AsTask());
            throw new HudV3SyncException("A HUD source did not provide its synchronous initial state.");
        }
        if (!next.Result) throw new HudV3SyncException("A HUD source did not provide its initial state.");
        return source.Current;
    }
}
