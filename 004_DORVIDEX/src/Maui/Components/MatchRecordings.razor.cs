/*
 * Lists the match recordings of the store's current workspace and opens a selected one in a
 * recording window. The list loads through the runtime's recording service on start, on the
 * refresh button, and every two seconds by a poll. The workspace field remembers which data
 * directory the shown items belong to. Switching to another directory clears the list at once, and
 * a load that finishes after such a switch is discarded. Disposal cancels the shared token and
 * waits for the poll before disposing it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Local.Recordings;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>Verwaltet die durchsuchbare Liste der Matchaufzeichnungen je Workspace.</summary>
public class MatchRecordings : LocalizedComponent, IAsyncDisposable
{
	[Inject] private CastEditorWindows Editors { get; set; } = default!;
	[Inject] private CastLibraryStore Store { get; set; } = default!;
	[Inject] private LocalRuntime Runtime { get; set; } = default!;
	private IReadOnlyList<MatchRecordingInfo> items = [];
	private string? error;
	/// <summary>
	/// Holds the data directory that the current items and error belong to, compared ordinally. It
	/// stays null until the first refresh or store change.
	/// </summary>
	private string? workspace;
	private bool busy, disposed;
	private readonly CancellationTokenSource stop = new();
	private Task? monitor;
	/// <summary>Baut die Liste der Matchaufzeichnungen auf.</summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
__builder.OpenElement(0, "section");
__builder.AddAttribute(1, "class", "match-recordings");
__builder.AddAttribute(2, "aria-labelledby", "recordings-heading");
__builder.OpenElement(3, "div");
__builder.AddAttribute(4, "class", "match-tab-heading");
__builder.OpenElement(5, "div");
__builder.OpenElement(6, "h2");
__builder.AddAttribute(7, "id", "recordings-heading");
__builder.AddContent(8, DORVIDEX.Localization.UiText.T("Matchaufzeichnungen"));
__builder.CloseElement();
__builder.OpenElement(9, "p");
__builder.AddAttribute(10, "class", "support");
__builder.AddContent(11, DORVIDEX.Localization.UiText.T("Lokale Aufzeichnungen nach Match und Map. Wähle einen Eintrag für Statistiken und Rundenverlauf."));
__builder.CloseElement();
__builder.CloseElement();
__builder.OpenElement(12, "button");
__builder.AddAttribute(13, "disabled", busy);
__builder.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(14, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Refresh));
__builder.AddContent(15, DORVIDEX.Localization.UiText.T("Aktualisieren"));
__builder.CloseElement();
// These warnings come from the runtime's recording status, not from this list. An error text is
// shown translated, and dropped frames without an error show the gap warning. Because the poll
// re-renders, they stay current.
__builder.CloseElement();if (Runtime.Recordings?.Status is { } recordingStatus && (recordingStatus.Error is not null || recordingStatus.DroppedFrames > 0)) {
__builder.OpenElement(16, "p");
__builder.AddAttribute(17, "class", "status-warning");
__builder.AddAttribute(18, "role", "status");
__builder.AddContent(19, recordingStatus.Error is null ? DORVIDEX.Localization.UiText.T("Die Matchaufzeichnung enthält eine Speicherlücke.") : DORVIDEX.Localization.UiText.T(recordingStatus.Error));
__builder.CloseElement();
}if (error is not null) {
__builder.OpenElement(20, "p");
__builder.AddAttribute(21, "class", "status-warning");
__builder.AddAttribute(22, "role", "status");
__builder.AddContent(23, error);
__builder.CloseElement();
}if (Runtime.Recordings is null) {
__builder.OpenElement(24, "p");
__builder.AddAttribute(25, "class", "support");
__builder.AddContent(26, DORVIDEX.Localization.UiText.T("Starte den lokalen Dienst, um Aufzeichnungen zu lesen und Spieldaten zu erfassen."));
__builder.CloseElement();
} else {
__builder.OpenElement(27, "div");
__builder.AddAttribute(28, "class", "library-surface");
__builder.OpenComponent<DORVIDEX.Maui.Components.DataList<DORVIDEX.Local.Recordings.MatchRecordingInfo>>(29);
__builder.AddComponentParameter(30, "AlwaysShowSearch", true);
__builder.AddComponentParameter(31, "InlineOptions", true);
__builder.AddComponentParameter(32, "Items", (IEnumerable<MatchRecordingInfo>)items);
__builder.AddComponentParameter(33, "Label", "Matchaufzeichnungen");
__builder.AddComponentParameter(34, "EmptyText", "Noch keine Matchaufzeichnungen vorhanden.");
// Search covers match name, map and local start time; a null match name becomes empty. The time
// here uses the current culture, whereas the displayed time uses UiText.Culture.
__builder.AddComponentParameter(35, "SearchText", (global::System.Func<global::DORVIDEX.Local.Recordings.MatchRecordingInfo, string>)((MatchRecordingInfo item) => $"{item.MatchName} {item.Map} {item.StartedAt.ToLocalTime():g}"));
__builder.AddComponentParameter(36, "ItemKey", (global::System.Func<global::DORVIDEX.Local.Recordings.MatchRecordingInfo, object>)(item => (object)item.Id));
__builder.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment<DORVIDEX.Local.Recordings.MatchRecordingInfo>)((item) => (__builder2) => {
__builder2.OpenElement(38, "section");
__builder2.AddAttribute(39, "class", "cast-list-entry library-record");
__builder2.OpenElement(40, "div");
__builder2.AddAttribute(41, "class", "library-record-main match-context-record");
__builder2.OpenElement(42, "div");
__builder2.AddAttribute(43, "class", "library-record-identity");
__builder2.OpenElement(44, "div");
__builder2.OpenElement(45, "h2");
__builder2.AddContent(46, item.Map);
__builder2.CloseElement();
__builder2.OpenElement(47, "div");
__builder2.AddAttribute(48, "class", "library-record-meta");
__builder2.OpenElement(49, "span");
__builder2.AddContent(50, item.MatchName ?? DORVIDEX.Localization.UiText.T("Nicht zugeordnet"));
__builder2.CloseElement();
__builder2.OpenElement(51, "span");
__builder2.AddContent(52, item.StartedAt.ToLocalTime().ToString("g", global::DORVIDEX.Localization.UiText.Culture));
__builder2.AddMarkupContent(53, " · ");
__builder2.AddContent(54, State(item.Status));
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(55, "\r\n                ");
__builder2.OpenElement(56, "div");
__builder2.AddAttribute(57, "class", "library-record-actions");
__builder2.OpenElement(58, "button");
__builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(59, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(item.Id)));
__builder2.AddContent(60, DORVIDEX.Localization.UiText.T("Ansehen"));
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
}
));
__builder.CloseComponent();
// The hint appears only when exactly 100 items are loaded, a count the text treats as the limit of
// the newest recordings.
__builder.CloseElement();if (items.Count == 100) {
__builder.OpenElement(61, "p");
__builder.AddAttribute(62, "class", "support");
__builder.AddContent(63, DORVIDEX.Localization.UiText.T("Angezeigt werden die neuesten 100 Aufzeichnungen dieses Workspace."));
__builder.CloseElement();
}}
__builder.OpenElement(64, "div");
__builder.AddAttribute(65, "class", "recording-notes match-tab-notes");
__builder.OpenElement(66, "p");
__builder.AddAttribute(67, "class", "support");
__builder.AddContent(68, DORVIDEX.Localization.UiText.T("Economy, Ausrüstung, HS% und ADR werden während des lokalen Empfangs gespeichert. Nur auf diesem PC; unvollständige Daten bleiben gekennzeichnet."));
__builder.CloseElement();
__builder.OpenElement(69, "p");
__builder.AddAttribute(70, "class", "support");
__builder.AddContent(71, DORVIDEX.Localization.UiText.T("Pro Match und Map wird automatisch eine Aufzeichnung geführt. Erneut erfasste Runden ersetzen die vorherigen Daten."));
__builder.CloseElement();
__builder.CloseElement();
__builder.CloseElement();
	}
	/// <summary>
	/// Recording and completed are matched exactly. Every other value, including an unknown one,
	/// reads as capture ended and possibly incomplete.
	/// </summary>
	private static string State(string status) => status switch
	{
		"recording" => UiText.T("Wird erfasst"),
		"completed" => UiText.T("Abgeschlossen"),
		_ => UiText.T("Erfassung beendet · möglicherweise unvollständig")
	};

	protected override async Task OnInitializedAsync()
	{
		// The handler is subscribed before the first load so that a directory change during it is
		// noticed. The poll starts only after that load finishes.
		Store.Changed += WorkspaceChanged;
		await Refresh();
		monitor = Monitor();
	}

	private void WorkspaceChanged()
	{
		// If the same directory is reported again, the list is left as it is.
		if (disposed || workspace == Store.DataDirectory) return;
		_ = InvokeAsync(() =>
		{
			if (disposed) return;
			workspace = Store.DataDirectory;
			// This only clears the view and loads nothing, so the new workspace's items usually
			// appear with the next poll tick.
			items = [];
			error = null;
			StateHasChanged();
		});
	}

	/// <summary>
	/// The current data directory is passed along with the id. The viewer closes itself once its
	/// session workspace no longer matches the store's directory.
	/// </summary>
	private void Select(string id) => Editors.Open("recording", id, null, null, null, Store.DataDirectory, null);

	private async Task Refresh()
	{
		// A call that arrives while another is running, whether from the button or the poll, is
		// ignored.
		if (busy || disposed) return;
		busy = true;
		var currentWorkspace = Store.DataDirectory;
		// Items from another directory are cleared before loading, so they never show under the
		// new workspace. For example, switching from A to B empties the list even if the service
		// is not running.
		if (workspace != currentWorkspace) { items = []; workspace = currentWorkspace; }
		try
		{
			// Without the service the method returns and finally clears busy; items and error stay
			// as they were.
			if (Runtime.Recordings is not { } service) return;
			var loaded = await service.ListAsync(currentWorkspace, stop.Token);
			// If the directory changed or the component was disposed during the await, the loaded
			// list is discarded.
			if (disposed || currentWorkspace != Store.DataDirectory) return;
			items = loaded;
			error = null;
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException or InvalidDataException)
		{
			// Read failures empty the list and show one generic message; other exception types
			// propagate.
			items = []; error = UiText.T("Matchaufzeichnungen konnten nicht gelesen werden.");
		}
		finally { busy = false; }
	}

	private async Task Monitor()
	{
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
		// Every tick reloads regardless of status and re-renders on the dispatcher. Cancelling
		// stop makes WaitForNextTickAsync throw, which ends the loop.
		try { while (await timer.WaitForNextTickAsync(stop.Token)) await InvokeAsync(async () => { await Refresh(); if (!disposed) StateHasChanged(); }); }
		catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
	}

	public async ValueTask DisposeAsync()
	{
		disposed = true; Store.Changed -= WorkspaceChanged; stop.Cancel();
		// The poll is awaited before the token source is disposed, so no tick still uses it.
		if (monitor is not null) await monitor; stop.Dispose();
	}
}
