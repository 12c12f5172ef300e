/*
 * Keeps each HUD's view state (a revision and a route) for the library's current data directory
 * and pushes changes to async watchers. Active, View, SetConfirmed and Watch run inside
 * library.InCurrentWorkspace and, under one lock, first call RefreshWorkspace. When the data
 * directory has changed, RefreshWorkspace drops all views and the active selection and sends every
 * listener an empty state tagged with a new workspace token. SetConfirmed bumps a store-wide
 * revision and notifies watchers of that id/version. Watch yields only states whose token still
 * matches. LhmClockBootstrap wraps a HUD document in an HTML page that loads a clock script.
 */
using DORVIDEX.Live.Contracts;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

public sealed class HudViewStore : IDisposable
{
    HudPackageStore packages;
    CastLibraryStore library;
    readonly object gate = new();
    readonly Dictionary<string, HudViewStateV3> views = [];
    readonly Dictionary<string, List<Channel<Notice>>> listeners = [];
    string directory;
    /// <summary>
    /// This random token tags every notice, so Watch can drop notices sent before a workspace
    /// switch.
    /// </summary>
    string workspace = Guid.NewGuid().ToString("N");
    HudViewSelection? active;
    /// <summary>
    /// This counter is shared by all keys and is not reset on a workspace switch, so revisions keep
    /// rising across workspaces.
    /// </summary>
    long revision;
    /// <summary>
    /// observing makes sure the Changed handler is attached at most once, on the first Watch call.
    /// </summary>
    bool observing, disposed;
    public HudViewStore(HudPackageStore packages, CastLibraryStore library)
    {
        this.packages = packages;
        this.library = library;
        InstanceId = Guid.NewGuid().ToString("N");
    }
    public string InstanceId { get; }
    public int SubscriberCount { get { lock (gate) return listeners.Values.Sum(v => v.Count); } }
    public HudViewSelection? Active => library.InCurrentWorkspace(() =>
    {
        lock (gate) { RefreshWorkspace(); return active; }
    });
    void RefreshWorkspace()
    {
        string current = library.DataDirectory;
        // directory starts as null, so the first call with a non-null data directory always resets
        // the store.
        if (directory == current) return;
        directory = current;
        workspace = Guid.NewGuid().ToString("N");
        views.Clear();
        active = null;
        // Each channel holds one item and drops the oldest, so this empty state replaces any
        // notice still pending.
        foreach (var group in listeners.Values)
            foreach (var channel in group)
                channel.Writer.TryWrite(new(workspace, Empty()));
    }
    /// <summary>
    /// A view that has never been confirmed reads as revision 0 with an empty route.
    /// </summary>
    HudViewStateV3 Empty() => new(workspace, 0, "");
    void WorkspaceChanged() => library.InCurrentWorkspace(() => { lock (gate) RefreshWorkspace(); return true; });
    public InstalledHud ValidateSelection(string id, string version, string route)
    {
        // SingleOrDefault throws its own exception if more than one installed package matches the
        // id and version.
        var package = packages.List().SingleOrDefault(p =>
            p.Manifest.Id == id && p.Manifest.Version == version)
            ?? throw new InvalidDataException(UiText.T("Das gewählte HUD ist nicht installiert."));
        if (packages.StartBlockReason(id, version) is { } reason)
            throw new InvalidDataException(reason);
        // An empty route skips the subview check, which is why View and Watch pass "".
        if (route != "" && !package.Manifest.Subviews.Any(v => v.Route == route))
            throw new InvalidDataException(UiText.T("Diese Ansicht bietet die neueste installierte HUD-Version nicht an."));
        return package;
    }
    public HudViewStateV3 View(string id, string version) => library.InCurrentWorkspace(() =>
    {
        ValidateSelection(id, version, "");
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            RefreshWorkspace();
            return views.GetValueOrDefault(id + "/" + version) ?? Empty();
        }
    });
    public HudViewStateV3 SetConfirmed(string id, string version, string route, string? expectedWorkspaceDirectory = null) => library.InCurrentWorkspace(() =>
    {
        // This lets a caller reject the call if the workspace changed after it read the directory.
        if (expectedWorkspaceDirectory != null && library.DataDirectory != expectedWorkspaceDirectory) throw new InvalidDataException(UiText.T("Workspace wurde gewechselt."));
        ValidateSelection(id, version, route);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            RefreshWorkspace();
            if (revision == HudV3Protocol.MaximumSafeInteger) throw new InvalidDataException("HUD view revision exhausted.");
            // Example: if revision is 4, this state gets revision 5 and revision is left at 5.
            var state = new HudViewStateV3(workspace, ++revision, route);
            var key = id + "/" + version;
            views[key] = state;
            active = new(id, version, route);
            // Only watchers of this exact id/version key are told.
            if (listeners.TryGetValue(key, out var target))
                foreach (var channel in target)
                    channel.Writer.TryWrite(new(workspace, state));
            return state;
        }
    });
    sealed record Notice(string Workspace, HudViewStateV3 State);
    public async IAsyncEnumerable<HudViewStateV3> Watch(string id, string version, [EnumeratorCancellation] CancellationToken token)
    {
        ValidateSelection(id, version, "");
        var use = packages.BeginUse(id, version);
        var key = id + "/" + version;
        // A reader that falls behind sees only the newest notice: after three confirms with no
        // reads in between, only the third is delivered.
        var channel = Channel.CreateBounded<Notice>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });
        try
        {
            library.InCurrentWorkspace(() =>
            {
                lock (gate)
                {
                    ObjectDisposedException.ThrowIf(disposed, this);
                    RefreshWorkspace();
                    if (!observing) { library.Changed += WorkspaceChanged; observing = true; }
                    // The current snapshot is queued under the same lock that registers the
                    // channel, so no confirm can slip in between the snapshot and the
                    // registration.
                    channel.Writer.TryWrite(new(workspace, views.GetValueOrDefault(key) ?? Empty()));
                    if (!listeners.TryGetValue(key, out var target)) listeners[key] = target = [];
                    target.Add(channel);
                }
                return true;
            });
            await foreach (var notice in channel.Reader.ReadAllAsync(token))
            {
                // Reading the token can itself trigger a reset. Notices tagged with an older token
                // are skipped.
                var current = library.InCurrentWorkspace(() => { lock (gate) { RefreshWorkspace(); return workspace; } });
                if (notice.Workspace != current) continue;
                // Validating again at each step ends the stream with an exception if the package
                // is removed or blocked.
                ValidateSelection(id, version, "");
                yield return notice.State;
            }
        }
        finally
        {
            // This runs on cancellation, on an error, or when the enumerator is disposed early. It
            // removes the channel and drops lists that become empty, then releases the use taken
            // by BeginUse.
            lock (gate) if (listeners.TryGetValue(key, out var target)) { target.Remove(channel); if (target.Count == 0) listeners.Remove(key); }
            packages.EndUse(use);
        }
    }
    /// <summary>
    /// Completing every channel ends each watcher's ReadAllAsync loop. View, SetConfirmed and Watch
    /// throw ObjectDisposedException after this.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            if (observing) library.Changed -= WorkspaceChanged;
            foreach (var group in listeners.Values)
                foreach (var channel in group)
                    channel.Writer.TryComplete();
        }
    }
    string Instance() { lock (gate) { RefreshWorkspace(); return workspace; } }
}

internal static class LhmClockBootstrap
{
    internal static string Script => script.Value;
    /// <summary>
    /// The embedded script is read once, on first access, and throws if the resource is missing.
    /// </summary>
    static readonly Lazy<string> script = new(() =>
    {
        using var stream = typeof(LhmClockBootstrap).Assembly.GetManifestResourceStream("DORVIDEX.Local.lhm-clock.js")
            ?? throw new InvalidOperationException("The HUD clock bootstrap resource is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });
    internal static string Document(string originalHtml, string title, bool generic = false, bool unified = false, string lifecycleScript = null)
    {
        // JsonSerializer's default encoder escapes '<' and '>', so the serialized document cannot
        // end the JSON script element. The title is HTML-encoded. lifecycleScript goes into the
        // head unchanged. generic chooses the script file and the element id, and unified adds the
        // API marker attribute.
        var json = System.Text.Json.JsonSerializer.Serialize(originalHtml);
        return $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{System.Net.WebUtility.HtmlEncode(title)}</title>{lifecycleScript}<script defer src=\"/hud-browser/{(generic ? "clock-bootstrap.js" : "lhm-clock.js")}\"></script><style>html,body{{margin:0;width:100%;height:100%;background:transparent}}</style></head><body><script id=\"{(generic?"dorvidex-hud-document":"dorvidex-lhm-document")}\" type=\"application/json\"{(unified?" data-dorvidex-hud-api=\"3\"":"")}>{json}</script></body></html>";
    }
}
