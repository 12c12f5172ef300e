/*
 * Passes an incoming GSI state to the live store and, if it is accepted, writes the game result
 * into the saved Cast library. A lock serializes each call through three ordered steps: reload the
 * library into the live store, falling back to an empty one if it cannot be read; let the live
 * store accept or reject the payload; then apply the result and push the updated library.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using DORVIDEX.Localization;
using DORVIDEX.Live;

namespace DORVIDEX.Local;

/// <summary>Off-thread local adapter that copies trusted GSI scores onto persisted Cast matches.</summary>
public sealed class GsiMatchConsumer
{
    /// <summary>
    /// Serializes Accept so that the load, apply and update sequences of concurrent payloads never
    /// interleave.
    /// </summary>
    private readonly object gate = new();
    private readonly LiveStateStore live;
    private readonly CastLibraryStore library;
    private readonly ILogger<GsiMatchConsumer> logger;

    public GsiMatchConsumer(LiveStateStore live, CastLibraryStore library, ILogger<GsiMatchConsumer> logger)
    {
        this.live = live;
        this.library = library;
        this.logger = logger;
    }

    /// <returns>Whether the live state accepted the payload.</returns>
    public bool Accept(GsiState incoming)
    {
        lock (gate) return library.InCurrentWorkspace(() =>
        {
            // Reloaded first so that acceptance is judged against the current library.
            try { live.UpdateLibrary(library.Load(), library.DataDirectory); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { live.UpdateLibrary(new(), library.DataDirectory); }
            // A rejected payload returns before anything is written.
            if (!live.Accept(incoming)) return false;
            // A failed write is only logged, and the method still returns true because the live
            // store has already accepted the payload.
            try { live.UpdateLibrary(library.ApplyGameResult(incoming.Game), library.DataDirectory); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { logger.LogWarning(exception, UiText.T("Automatisches Mapergebnis konnte nicht übernommen werden.")); }
            return true;
        });
    }
}
