/*
 * Shows one saved match recording for an editor session and keeps it bound to the workspace it was
 * opened for. Initialization subscribes to store changes and loads the recording once through the
 * runtime's recording service. It then starts a two-second poll that reloads only while capture is
 * still running. Each load and each store change compares the session's workspace with the store's
 * data directory, and the session is closed once they differ. Disposal cancels the shared token
 * and waits for the poll before disposing that token.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Local.Recordings;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>Zeigt eine gespeicherte Matchaufzeichnung als geprüfte Statistik.</summary>
public class MatchRecordingViewer : LocalizedComponent, IAsyncDisposable
{
	[Parameter, EditorRequired] public CastEditorSession Session { get; set; } = default!;
	[Inject] private CastLibraryStore Store { get; set; } = default!;
	[Inject] private LocalRuntime Runtime { get; set; } = default!;
	private MatchRecordingDetail? detail;
	private string? error;
	private bool busy, disposed;
	private readonly CancellationTokenSource stop = new();
	private Task? monitor;
	/// <summary>
	/// The comparison ignores letter case, so two paths that differ only in case count as the same
	/// workspace. It is false after disposal, which stops any later load.
	/// </summary>
	private bool Current => !disposed && string.Equals(Session.WorkspaceDirectory, Store.DataDirectory, StringComparison.OrdinalIgnoreCase);

	/// <summary>Baut die Ansicht der Aufzeichnung auf.</summary>
	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
__builder.OpenComponent<DORVIDEX.Maui.Components.ToastHost>(0);
__builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
__builder2.OpenElement(2, "div");
__builder2.AddAttribute(3, "class", "cast-editor cast-management editor-workspace recording-viewer");
__builder2.OpenComponent<DORVIDEX.Maui.Components.PageHeader>(4);
__builder2.AddComponentParameter(5, "Title", DORVIDEX.Localization.UiText.T("Matchaufzeichnung"));
// After loading, this reads map · match name (or a not-assigned label when null) · local start
// time in the UI culture's short general format.
__builder2.AddComponentParameter(6, "Description", detail is null ? DORVIDEX.Localization.UiText.T("Gespeicherte Spieldaten auf diesem PC.")
            : $"{detail.Info.Map} · {detail.Info.MatchName ?? DORVIDEX.Localization.UiText.T("Nicht zugeordnet")} · {detail.Info.StartedAt.ToLocalTime().ToString("g", DORVIDEX.Localization.UiText.Culture)}");
__builder2.AddAttribute(7, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.OpenElement(8, "button");
__builder3.AddAttribute(9, "disabled", busy);
__builder3.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(10, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Refresh));
__builder3.AddContent(11, DORVIDEX.Localization.UiText.T("Aktualisieren"));
__builder3.CloseElement();
}
));
__builder2.CloseComponent();if (busy) {
__builder2.OpenComponent<DORVIDEX.Maui.Components.OperationProgress>(12);
__builder2.AddComponentParameter(13, "Label", DORVIDEX.Localization.UiText.T("Aufzeichnung wird geladen …"));
__builder2.CloseComponent();
}if (error is not null) {
__builder2.OpenElement(14, "p");
__builder2.AddAttribute(15, "class", "status-warning");
__builder2.AddAttribute(16, "role", "status");
__builder2.AddContent(17, error);
__builder2.CloseElement();
}if (detail is not null) {
__builder2.OpenComponent<DORVIDEX.Maui.Components.MatchRecordingDetailView>(18);
__builder2.AddComponentParameter(19, "Detail", detail);
__builder2.CloseComponent();
}
__builder2.OpenElement(20, "footer");
__builder2.AddAttribute(21, "class", "cast-editor-actions");
__builder2.OpenElement(22, "span");
__builder2.AddAttribute(23, "class", "support");
__builder2.AddContent(24, DORVIDEX.Localization.UiText.T("Nur lesen · gespeicherte Aufzeichnung"));
__builder2.CloseElement();
__builder2.OpenElement(25, "div");
__builder2.AddAttribute(26, "class", "actions");
__builder2.OpenElement(27, "button");
__builder2.AddAttribute<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(28, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Session.Close));
__builder2.OpenComponent<DORVIDEX.Maui.Components.DorvidexIcon>(29);
__builder2.AddComponentParameter(30, "Name", "x");
__builder2.CloseComponent();
__builder2.AddContent(31, DORVIDEX.Localization.UiText.T("Schließen"));
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
}
));
__builder.CloseComponent();
	}
	protected override async Task OnInitializedAsync()
	{
		// The handler is subscribed before the first load, so a workspace switch during that load
		// still closes the session. Polling starts only after that load has finished.
		Store.Changed += Changed;
		await Refresh();
		monitor = Monitor();
	}

	private void Changed()
	{
		// The close runs through InvokeAsync on the component's dispatcher. Disposal is checked
		// again inside because it can happen before that callback runs.
		if (!disposed && !Current) _ = InvokeAsync(() => { if (!disposed) Session.Close(); });
	}

	private async Task Refresh()
	{
		if (busy || disposed) return;
		if (!Current) { Session.Close(); return; }
		busy = true;
		try
		{
			// Without the local service, only the error is set and any earlier detail stays;
			// finally still clears busy.
			if (Runtime.Recordings is not { } service) { error = UiText.T("Starte den lokalen Dienst, um Aufzeichnungen zu lesen und Spieldaten zu erfassen."); return; }
			var loaded = Session.Id is null ? null : await service.ReadAsync(Session.Id, Session.WorkspaceDirectory, stop.Token);
			// Current is checked again after the await, and the result is dropped if the workspace
			// changed or the component was disposed meanwhile. A null result, including one for a
			// session without an id, shows the not-available text.
			if (!Current) return; detail = loaded; error = loaded is null ? UiText.T("Diese Aufzeichnung ist nicht mehr verfügbar.") : null;
		}
		catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException or System.Text.Json.JsonException or InvalidDataException) { if (Current) error = UiText.T("Matchaufzeichnungen konnten nicht gelesen werden."); }
		finally { busy = false; }
	}

	private async Task Monitor()
	{
		using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
		// Ticks run on the dispatcher and call StateHasChanged themselves, since timer work is not
		// a UI event. Only a loaded status of recording triggers a reload; any other status, or no
		// detail, makes the tick do nothing. Cancelling stop ends the loop.
		try { while (await timer.WaitForNextTickAsync(stop.Token)) await InvokeAsync(async () => { if (detail?.Info.Status == "recording") { await Refresh(); if (!disposed) StateHasChanged(); } }); }
		catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
	}

	public async ValueTask DisposeAsync()
	{
		disposed = true; Store.Changed -= Changed; stop.Cancel();
		// The poll is awaited first so that no tick still uses the token after its source is
		// disposed.
		if (monitor is not null) await monitor; stop.Dispose();
	}
}
