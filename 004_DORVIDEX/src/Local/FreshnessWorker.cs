/*
 * Keeps the live state store current from a background loop: each 250 ms tick refreshes freshness,
 * and every fourth tick reloads the cast library inside the current workspace.
 */
using System.Text.Json;
using DORVIDEX.Live;

namespace DORVIDEX.Local;

public sealed class FreshnessWorker : Microsoft.Extensions.Hosting.BackgroundService {
    private readonly LiveStateStore store; private readonly CastLibraryStore library;
    public FreshnessWorker(LiveStateStore store, CastLibraryStore library) { this.store = store; this.library = library; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250)); int tick = 0;
        while (await timer.WaitForNextTickAsync(stoppingToken)) {
            // Ticks 4, 8, 12 and so on make this about once a second. An IO, JSON or access
            // failure publishes an empty library with a null directory and the loop keeps running.
            if (++tick % 4 == 0) {
                try {
                    library.InCurrentWorkspace(() => { store.UpdateLibrary(library.Load(), library.DataDirectory); return true; });
                }
                catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { store.UpdateLibrary(new CastLibrary(), null); }
            }
            store.RefreshFreshness();
        }
    }
}
