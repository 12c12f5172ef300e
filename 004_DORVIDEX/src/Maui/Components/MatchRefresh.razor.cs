/*
 * Refreshes a match in two stages. Refresh snapshots the bound match, fetches new data under a
 * cancellable token and has the store prepare a preview draft. Apply then commits the snapshot
 * with the fetched data, and Discard drops the preview. The store's data directory is recorded
 * when a refresh starts, and both stages abandon their result if it has changed. Cancel and
 * Dispose stop an in-flight fetch through the shared pending source.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using System.Text.Json;

namespace DORVIDEX.Maui.Components;

public partial class MatchRefresh : LocalizedComponent, IDisposable
{
    [Parameter, EditorRequired] public CastMatch? Match { get; set; }
    [Parameter, EditorRequired] public Func<CastMatch, CancellationToken, Task<ImportedMatch>>? Fetch { get; set; }
    [Inject] private CastLibraryStore Store { get; set; } = default!;
    private string mapNames = "";
    private string workspaceDirectory = "";
    private string message
    {
        get => messageValue;
        // Every assignment increments messageRevision, including null and repeats of the same
        // text.
        set { messageValue = value; messageRevision++; }
    }

    private CastMatch? original;
    private CastMatch? draft;
    private ImportedMatch? fetched;
    private long messageRevision;
    private string messageValue = "";
    private string messageKind = "info";
    private bool busy, disposed;
    private CancellationTokenSource? pending;
    private bool hasError;
    private async Task Refresh()
    {
        // A second call is ignored while a fetch runs or after disposal.
        if (busy || disposed) return;
        busy = true; message = null!; hasError = false; messageKind = "info"; draft = null; fetched = null; workspaceDirectory = Store.DataDirectory;
        // The JSON round trip gives a separate copy, so the fetch and the later commit use the
        // state as it was when the refresh started.
        original = JsonSerializer.Deserialize<CastMatch>(JsonSerializer.Serialize(Match));
        using var cancel = new CancellationTokenSource();
        try
        {
            // Cancel and Dispose can only reach the token while a refresh runs. The finally clears
            // the token before the using disposes it.
            pending = cancel;
            var refreshed = await Fetch!(original!, cancel.Token);
            // A fetch that completes despite cancellation is still treated as cancelled.
            cancel.Token.ThrowIfCancellationRequested();
            // A workspace switch or disposal during the fetch is reported like a cancellation, and
            // no draft is prepared.
            if (!CurrentWorkspace) throw new OperationCanceledException();
            draft = Store.PrepareMatchRefresh(original!, refreshed);
            fetched = refreshed;
            mapNames = string.Join(" → ", refreshed.Maps);
        }
        catch (OperationCanceledException) { message = UiText.T("Aktualisierung abgebrochen. Keine Änderungen übernommen."); }
        catch (InvalidDataException error) { hasError = true; message = error.Message; }
        catch (Exception error) when (error is IOException or HttpRequestException or UnauthorizedAccessException or JsonException) { hasError = true; message = UiText.T("Aktualisierung fehlgeschlagen. Keine Änderungen übernommen."); }
        finally { pending = null; busy = false; }
    }

    private void Apply()
    {
        // Apply does nothing unless a preview exists, no refresh is running and the workspace is
        // writable.
        if (draft == null || original == null || fetched == null || busy || Store.WorkspaceReadOnly) return;
        if (!CurrentWorkspace) { draft = null; fetched = null; hasError = false; messageKind = "warning"; message = UiText.T("Der Workspace wurde gewechselt. Bitte die Matchdaten dort erneut laden."); return; }
        try
        {
            // The snapshot and the fetched data are committed. The draft only serves as the
            // preview.
            Store.CommitMatchRefresh(original, fetched);
            hasError = false;
            messageKind = "success";
            message = UiText.T("Spielreihenfolge aktualisiert. Ergebnisse und Kader bleiben erhalten.");
            draft = null;
        }
        catch (InvalidDataException error) { hasError = true; message = error.Message; draft = null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { hasError = true; message = UiText.T("Aktualisierung konnte nicht gespeichert werden."); }
    }

    private void Discard() { draft = null; message = null!; }
    private void Cancel() => pending?.Cancel();
    private bool CurrentWorkspace => !disposed && string.Equals(workspaceDirectory, Store.DataDirectory, StringComparison.OrdinalIgnoreCase);
    public void Dispose() { disposed = true; pending?.Cancel(); }
}
