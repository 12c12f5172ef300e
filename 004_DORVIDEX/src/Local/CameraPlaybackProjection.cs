/*
 * Publishes the active match's HUD viewer URLs to the cast library. It installs itself as the
 * library's playback lookup and, on each camera change, rebuilds a signature of those URLs,
 * notifying the library only when the signature differs. After disposal the lookup yields empty
 * maps.
 */
namespace DORVIDEX.Local;

public sealed class CameraPlaybackProjection : IDisposable
{
    private readonly CastLibraryStore library;
    private readonly PlayercamLocalService cameras;
    private readonly Func<string, IReadOnlyDictionary<string, string>> projection;
    private readonly object gate = new();
    private string? lastProjection;
    private long revision, lastRevision;
    private int disposed;

    public CameraPlaybackProjection(CastLibraryStore library, PlayercamLocalService cameras)
    {
        this.library = library;
        this.cameras = cameras;
        projection = Project;
        library.PlayercamPlayback = projection;
        cameras.Changed += Changed;
    }

    private IReadOnlyDictionary<string, string> Project(string match) =>
        Volatile.Read(ref disposed) != 0 ? new Dictionary<string, string>() : cameras.HudViewerUrls(match);

    private void Changed()
    {
        if (Volatile.Read(ref disposed) != 0) return;
        // The revision is taken before the slow work, so the check under the lock can drop a
        // result from an older call that finishes after a newer one.
        var current = Interlocked.Increment(ref revision);
        var active = library.Load().ActiveMatchId;
        // Keys are sorted so dictionary order cannot look like a change, e.g. {b:y, a:x} gives
        // "a:x|b:y".
        var value = active is null ? "" : string.Join("|", Project(active).OrderBy(static item => item.Key).Select(static item => item.Key + ":" + item.Value));
        lock (gate)
        {
            if (current <= lastRevision || Volatile.Read(ref disposed) != 0) return;
            lastRevision = current;
            if (lastProjection == value) return;
            lastProjection = value;
        }
        library.NotifyPlayercamPlayback();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        cameras.Changed -= Changed;
        // Resets the lookup only if nothing else has replaced it since.
        if (ReferenceEquals(library.PlayercamPlayback, projection))
            library.PlayercamPlayback = static _ => new Dictionary<string, string>();
    }
}
