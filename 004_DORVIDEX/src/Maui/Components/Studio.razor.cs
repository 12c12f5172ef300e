/*
 * Renders the desktop studio. While the cloud session is not admitted or no workspace is selected,
 * it shows only a login view; otherwise it shows a header, sidebar navigation, the page area and a
 * status bar. Navigate sets the `page` number and the flags that mount pages lazily. Once mounted,
 * a page stays mounted and is only hidden, so it keeps its state until a workspace switch
 * recreates the keyed tree. Service events trigger re-renders and may open a pending HUD link.
 * After each render, a JS module is used to attach keyboard shortcuts, which call back into
 * ShortcutNavigate and FocusMatchSearch, and to move focus.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public class Studio : LocalizedComponent, IAsyncDisposable
{
	[Inject] IJSRuntime JS { get; set; } = default!;
	[Inject] DORVIDEX.Maui.Cloud.HudAppLinks HudLinks { get; set; } = default!;
	[Inject] LocalRuntime Runtime { get; set; } = default!;
	[Inject] CastEditorWindows Editors { get; set; } = default!;
	[Inject] DORVIDEX.Maui.Cloud.WorkspaceSync Sync { get; set; } = default!;
	[Inject] DORVIDEX.Maui.Cloud.CloudSession Cloud { get; set; } = default!;
	/// <summary>
	/// Number of the visible page, matched against each RenderPage `selected` argument. 9 is the
	/// active match page, which starts opened.
	/// </summary>
	int page = 9;
	bool activeOpened = true;
	bool importOpened;
	bool ralroliaOpened;
	bool hudOpened;
	bool launcherOpened;
	bool cloudOpened;
	bool switching;
	string? cloudError;
	/// <summary>
	/// Bumped on every failed switch, so the error toast gets a new Revision even when the message
	/// text repeats.
	/// </summary>
	long cloudErrorRevision;
	/// <summary>
	/// Counters passed to CloudManagement. Each increment changes the parameter even when page 12
	/// is already shown.
	/// </summary>
	long accountRequest;
	long workspaceRequest;
	Guid? linkedHudId;
	long linkedHudRequest;
	ElementReference mainContent;
	ElementReference desktopShell;
	CastManagement? matchLibrary;
	DotNetObjectReference<Studio>? shortcutReceiver;
	/// <summary>
	/// Id of the shell element the shortcuts were last attached to. The shell is keyed by workspace
	/// Id, so a new shell gets a new Id and is reattached.
	/// </summary>
	string? shortcutShellId;
	IJSObjectReference? focusModule;
	/// <summary>
	/// Requests set during event handling and consumed in OnAfterRenderAsync, once the elements
	/// they act on have been rendered.
	/// </summary>
	bool focusPending;
	bool searchPending;
	bool disposed;
	/// <summary>
	/// Makes sure the runtime start is requested only once per component instance.
	/// </summary>
	bool autoStartRequested;
	bool endingSession;

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenComponent<DesktopUpdateNotice>(0);
		builder.CloseComponent();
		builder.OpenComponent<ToastHost>(1);
		builder.AddComponentParameter(2, nameof(ToastHost.ChildContent), (RenderFragment)RenderToasts);
		// Keying by workspace Id makes Blazor discard and recreate the whole toast subtree,
		// including every mounted page, when the workspace changes.
		builder.SetKey(Sync.Current?.Id);
		builder.CloseComponent();
	}

	void RenderToasts(RenderTreeBuilder toasts)
	{
		toasts.OpenComponent<DesktopUpdatePanel>(0);
		toasts.CloseComponent();
		toasts.OpenComponent<ToastMessage>(1);
		toasts.AddComponentParameter(2, "Text", cloudError);
		toasts.AddComponentParameter(3, "Kind", "error");
		toasts.AddComponentParameter(4, "Title", "Workspace");
		toasts.AddComponentParameter(5, "Revision", cloudErrorRevision);
		toasts.CloseComponent();
		if (switching)
		{
			toasts.OpenComponent<OperationProgress>(6);
			toasts.AddComponentParameter(7, "Label", UiText.T("Workspace wird gewechselt …"));
			toasts.CloseComponent();
		}
		// Login gate. Ready calls Enter, and the shell is not rendered until both conditions hold.
		if (!Cloud.Admitted || Sync.Current is null)
		{
			toasts.OpenComponent<CloudLogin>(8);
			toasts.AddComponentParameter(9, "Ready", EventCallback.Factory.Create(this, Enter));
			toasts.AddComponentParameter(10, "ChildContent", (RenderFragment)(login =>
			{
				login.OpenComponent<DesktopUpdatePanel>(11);
				login.AddComponentParameter(12, "Visible", true);
				login.AddComponentParameter(13, "Compact", true);
				login.AddComponentParameter(14, "Notifications", false);
				login.CloseComponent();
			}));
			toasts.CloseComponent();
			return;
		}
		// The region gives RenderShell its own sequence-number space, so its numbers starting at 0
		// do not clash with this method's numbers.
		toasts.OpenRegion(15);
		RenderShell(toasts);
		toasts.CloseRegion();
	}

	void RenderShell(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "a");
		builder.AddAttribute(1, "href", "#main-content");
		builder.AddAttribute(2, "class", "skip-link");
		builder.AddContent(3, UiText.T("Zum Inhalt springen"));
		builder.CloseElement();

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "desktop-shell");
		builder.SetKey(Sync.Current!.Id);
		builder.AddElementReferenceCapture(6, shell => desktopShell = shell);

		builder.OpenComponent<DesktopHeader>(7);
		builder.AddComponentParameter(8, "CurrentWorkspace", Sync.CurrentMetadata);
		builder.AddComponentParameter(9, "Workspaces", Cloud.Workspaces);
		builder.AddComponentParameter(10, "Organizations", Cloud.Organizations);
		builder.AddComponentParameter(11, "Online", Cloud.Online);
		builder.AddComponentParameter(12, "IsSynchronizing", Sync.IsSynchronizing);
		builder.AddComponentParameter(13, "RequiresAttention", Sync.RequiresAttention);
		builder.AddComponentParameter(14, "SyncStatus", Sync.Status);
		builder.AddComponentParameter(15, "ServiceStatus", Runtime.ServiceStatus);
		builder.AddComponentParameter(16, "OpenConnections", EventCallback.Factory.Create(this, () => Navigate(0)));
		// Header, body inert and aria-busy all use the same busy condition, so no interaction can
		// start a second switch or navigate during a switch or session end.
		builder.AddComponentParameter(17, "Disabled", switching || endingSession);
		builder.AddComponentParameter(18, "WorkspaceChanged", EventCallback.Factory.Create<ChangeEventArgs>(this, SwitchWorkspace));
		builder.AddComponentParameter(19, "OpenWorkspace", EventCallback.Factory.Create(this, OpenWorkspace));
		builder.AddComponentParameter(20, "OpenAccount", EventCallback.Factory.Create(this, OpenAccount));
		builder.CloseComponent();

		builder.OpenElement(21, "div");
		builder.AddAttribute(22, "class", "shell-body");
		builder.AddAttribute(23, "inert", switching || endingSession);
		builder.AddAttribute(24, "aria-busy", switching || endingSession ? "true" : "false");

		builder.OpenElement(25, "aside");
		builder.AddAttribute(26, "class", "sidebar");
		builder.OpenComponent<DesktopNavigation>(27);
		builder.AddComponentParameter(28, "CurrentPage", page);
		builder.AddComponentParameter(29, "Selected", EventCallback.Factory.Create<int>(this, Navigate));
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(30, "main");
		builder.AddAttribute(31, "id", "main-content");
		builder.AddAttribute(32, "tabindex", "-1");
		builder.AddAttribute(33, "aria-label", UiText.T("Arbeitsbereich"));
		builder.AddElementReferenceCapture(34, main => mainContent = main);
		builder.OpenElement(35, "div");
		builder.AddAttribute(36, "class", "page-content");
		builder.OpenRegion(37);
		RenderPages(builder);
		builder.CloseRegion();
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();

		builder.OpenRegion(38);
		RenderStatusBar(builder);
		builder.CloseRegion();

		builder.CloseElement();
	}

	/// <summary>
	/// The first number passed to RenderPage is the region sequence and the second is the page
	/// number that unhides it. Unconditional pages stay mounted throughout. Flag-guarded pages
	/// mount on first visit. The camera manager (13) and the about page (3) exist only while
	/// selected, so they are recreated on every visit.
	/// </summary>
	void RenderPages(RenderTreeBuilder builder)
	{
		if (cloudOpened)
		{
			RenderPage<CloudManagement>(builder, 0, 12, cloud =>
			{
				cloud.AddComponentParameter(3, "AccountRequest", accountRequest);
				cloud.AddComponentParameter(4, "WorkspaceRequest", workspaceRequest);
				cloud.AddComponentParameter(5, "EndingSessionChanged", EventCallback.Factory.Create<bool>(this, value => endingSession = value));
			});
		}
		RenderPage<LocalData>(builder, 1, 0, local =>
			local.AddComponentParameter(3, "OpenGameLauncher", EventCallback.Factory.Create(this, OpenLauncher)));
		RenderPage<CastManagement>(builder, 2, 1, teams =>
			teams.AddComponentParameter(3, "Kind", "teams"));
		RenderPage<CastManagement>(builder, 3, 2, matches =>
		{
			matches.AddComponentParameter(3, "Kind", "matches");
			matches.AddComponentParameter(4, "OpenCast", EventCallback.Factory.Create(this, () => Navigate(9)));
			// Kept so that OnAfterRenderAsync can call FocusSearchAsync on the matches library.
			matches.AddComponentReferenceCapture(5, library => matchLibrary = (CastManagement)library);
		});
		RenderPage<CompetitionManagement>(builder, 4, 11);
		RenderPage<MapManagement>(builder, 5, 4);
		RenderPage<MapPoolManagement>(builder, 6, 5);
		if (importOpened)
		{
			RenderPage<MatchImport>(builder, 7, 10);
		}
		if (activeOpened)
		{
			RenderPage<ActiveMatch>(builder, 8, 9, active =>
			{
				active.AddComponentParameter(3, "OpenMatches", EventCallback.Factory.Create(this, () => Navigate(2)));
				// ActiveMatch stays mounted while hidden, so it is told separately whether it is
				// on screen.
				active.AddComponentParameter(4, "Visible", page == 9);
				active.AddComponentParameter(5, "OpenHuds", EventCallback.Factory.Create(this, () => Navigate(7)));
				active.AddComponentParameter(6, "OpenConnections", EventCallback.Factory.Create(this, () => Navigate(0)));
				active.AddComponentParameter(7, "OpenCameraSettings", EventCallback.Factory.Create(this, () => Navigate(13)));
				active.AddComponentParameter(8, "OpenLauncher", EventCallback.Factory.Create(this, OpenLauncher));
			});
		}
		if (page == 13)
		{
			builder.OpenComponent<NetworkCameraManager>(9);
			builder.CloseComponent();
		}
		if (ralroliaOpened)
		{
			RenderPage<RalroliaObserver>(builder, 10, 6);
		}
		if (launcherOpened)
		{
			RenderPage<GameLauncher>(builder, 11, 8);
		}
		if (hudOpened)
		{
			RenderPage<HudManagement>(builder, 12, 7, huds =>
			{
				huds.AddComponentParameter(3, "TargetHudId", linkedHudId);
				huds.AddComponentParameter(4, "TargetRequest", linkedHudRequest);
			});
		}
		if (page == 3)
		{
			builder.OpenComponent<AboutDorvidex>(13);
			builder.CloseComponent();
		}
	}

	/// <summary>
	/// Wraps a page in a div that is hidden unless `page` equals `selected`. The region makes every
	/// call use sequences 0 to 2, so parameter callbacks must start at 3.
	/// </summary>
	void RenderPage<TPage>(RenderTreeBuilder builder, int sequence, int selected, Action<RenderTreeBuilder>? parameters = null)
		where TPage : IComponent
	{
		builder.OpenRegion(sequence);
		builder.OpenElement(0, "div");
		builder.AddAttribute(1, "hidden", page != selected);
		builder.OpenComponent<TPage>(2);
		parameters?.Invoke(builder);
		builder.CloseComponent();
		builder.CloseElement();
		builder.CloseRegion();
	}

	void RenderStatusBar(RenderTreeBuilder builder)
	{
		var workspace = WorkspaceLabel(Sync.Current!);
		builder.OpenElement(0, "footer");
		builder.AddAttribute(1, "class", "desktop-statusbar");
		builder.OpenElement(2, "span");
		builder.OpenComponent<DorvidexIcon>(3);
		builder.AddComponentParameter(4, "Name", "info-circle");
		builder.CloseComponent();
		builder.AddContent(5, UiText.T("Spieldaten & Ausgabe auf diesem PC"));
		builder.CloseElement();
		builder.OpenElement(6, "div");
		builder.AddAttribute(7, "class", "desktop-statusbar-trailing");
		builder.OpenComponent<LanguagePicker>(8);
		builder.AddComponentParameter(9, "Compact", true);
		builder.CloseComponent();
		builder.OpenElement(10, "span");
		builder.AddAttribute(11, "class", "desktop-statusbar-workspace");
		builder.AddAttribute(12, "title", workspace);
		builder.AddContent(13, workspace);
		builder.CloseElement();
		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// A personal workspace reads, for example, "Finals · Persönlich", passed through localization.
	/// An organization workspace reads "North - Finals", and just "Finals" if no organization with
	/// a matching Id is loaded.
	/// </summary>
	string WorkspaceLabel(DORVIDEX.Contracts.CloudWorkspace space)
	{
		if (space.Personal)
		{
			return UiText.F("{0} · Persönlich", space.Name);
		}
		var organization = Cloud.Organizations.FirstOrDefault(org => org.Id == space.OrganizationId);
		return organization is null ? space.Name : $"{organization.Name} - {space.Name}";
	}

	void OpenAccount()
	{
		accountRequest++;
		Navigate(12);
	}

	void OpenWorkspace()
	{
		workspaceRequest++;
		Navigate(12);
	}

	/// <summary>
	/// Only sets fields and requests focus. Flags for lazily mounted pages are set here but cleared
	/// only in SwitchWorkspace. Callers reached through EventCallback re-render automatically,
	/// while JS-invoked callers call StateHasChanged themselves.
	/// </summary>
	void Navigate(int selected)
	{
		page = selected;
		focusPending = true;
		if (selected == 6)
		{
			ralroliaOpened = true;
		}
		if (selected == 7)
		{
			hudOpened = true;
		}
		if (selected == 8)
		{
			launcherOpened = true;
		}
		if (selected == 9)
		{
			activeOpened = true;
		}
		if (selected == 10)
		{
			importOpened = true;
		}
		if (selected == 12)
		{
			cloudOpened = true;
		}
	}

	/// <summary>
	/// Does nothing while gated or after disposal. If a HUD link is pending, it re-renders first
	/// and leaves JS work to that next pass.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (disposed || !Cloud.Admitted || Sync.Current is null)
		{
			return;
		}
		if (OpenPendingHud())
		{
			StateHasChanged();
			return;
		}
		if (!autoStartRequested)
		{
			autoStartRequested = true;
			// Fire and forget; AutoStartService swallows all failures, so the discarded task never
			// surfaces an exception.
			_ = AutoStartService();
		}
		try
		{
			// The module is imported once and cached. Disposal is checked again after the await,
			// because DisposeAsync may have run meanwhile.
			focusModule ??= await JS.InvokeAsync<IJSObjectReference>("import", "./Components/Studio.razor.js");
			if (disposed)
			{
				await DisposeFocusModule();
				return;
			}
			if (focusModule is null)
			{
				return;
			}
			if (shortcutShellId != desktopShell.Id)
			{
				// One receiver is reused for every reattachment and released in DisposeAsync.
				shortcutReceiver ??= DotNetObjectReference.Create(this);
				await focusModule.InvokeVoidAsync("attachWorkspaceShortcuts", desktopShell, shortcutReceiver);
				shortcutShellId = desktopShell.Id;
			}
			if (focusPending)
			{
				focusPending = false;
				await focusModule.InvokeVoidAsync("focusWorkspace", mainContent);
			}
			// The search request stays pending until the matches library reference has been
			// captured.
			if (searchPending && matchLibrary is not null)
			{
				searchPending = false;
				await matchLibrary.FocusSearchAsync();
			}
		}
		catch (JSDisconnectedException)
		{
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException) when (disposed)
		{
		}
	}

	[JSInvokable]
	public Task FocusMatchSearch()
	{
		// Called from JS, so the work is moved onto the renderer's dispatcher. It is ignored while
		// busy or gated.
		return InvokeAsync(() =>
		{
			if (disposed || switching || endingSession || !Cloud.Admitted || Sync.Current is null)
			{
				return;
			}
			Navigate(2);
			searchPending = true;
			StateHasChanged();
		});
	}

	[JSInvokable]
	public Task ShortcutNavigate(int selected)
	{
		return InvokeAsync(() =>
		{
			// Shortcut page numbers outside 0 to 13 are dropped.
			if (disposed || switching || endingSession || !Cloud.Admitted || Sync.Current is null
				|| selected is < 0 or > 13)
			{
				return;
			}
			Navigate(selected);
			StateHasChanged();
		});
	}

	async Task AutoStartService()
	{
		try
		{
			// Task.Run runs the runtime start on the thread pool, keeping it off the render
			// dispatcher.
			await Task.Run(Runtime.StartAsync);
		}
		catch (Exception)
		{
		}
	}

	void OpenLauncher()
	{
		Navigate(8);
	}

	/// <summary>
	/// Takes a pending HUD link, checked against the admitted state and the current workspace Id,
	/// then opens page 7 targeting that HUD. It returns true when the caller must re-render.
	/// </summary>
	bool OpenPendingHud()
	{
		if (disposed || switching || endingSession || !HudLinks.TryTake(Cloud.Admitted, Sync.Current?.Id, out var request))
		{
			return false;
		}
		linkedHudId = request.HudId;
		linkedHudRequest = request.Revision;
		Navigate(7);
		return true;
	}

	protected override void OnInitialized()
	{
		// Every subscription made here is removed in DisposeAsync.
		Cloud.MetadataChanged += Updated;
		Sync.Changed += Updated;
		Sync.ProgressChanged += Updated;
		Runtime.Changed += Updated;
		HudLinks.Changed += Updated;
	}

	/// <summary>
	/// Service events may arrive on any thread. `disposed` is checked again inside InvokeAsync
	/// because disposal can happen between scheduling and running.
	/// </summary>
	void Updated()
	{
		if (!disposed)
		{
			_ = InvokeAsync(() =>
			{
				if (!disposed)
				{
					OpenPendingHud();
					StateHasChanged();
				}
			});
		}
	}

	void Enter()
	{
		OpenPendingHud();
		focusPending = true;
		StateHasChanged();
	}

	/// <summary>
	/// The busy flags block re-entry. Single throws when no workspace, or more than one, has the
	/// selected Id, and that error is shown as a toast. Selecting the current workspace, or editors
	/// refusing to close, returns with nothing changed, and `finally` still clears `switching`.
	/// </summary>
	async Task SwitchWorkspace(ChangeEventArgs e)
	{
		if (switching || endingSession)
		{
			return;
		}
		switching = true;
		cloudError = null;
		try
		{
			DORVIDEX.Contracts.CloudWorkspace selected = Cloud.Workspaces.Single(w => w.Id.ToString() == e.Value?.ToString());
			if (selected.Id == Sync.Current?.Id || !await Editors.CloseAllAsync())
			{
				return;
			}
			await Sync.Select(selected);
			// After a successful switch, navigation returns to the start state: active match
			// shown, lazy pages unmounted and request counters reset.
			page = 9;
			activeOpened = true;
			cloudOpened = importOpened = ralroliaOpened = hudOpened = launcherOpened = false;
			accountRequest = workspaceRequest = 0;
			linkedHudId = null;
			linkedHudRequest = 0;
			focusPending = true;
			searchPending = false;
			cloudError = null;
		}
		catch (Exception caught)
		{
			cloudError = caught.Message;
			cloudErrorRevision++;
		}
		finally
		{
			switching = false;
		}
	}

	/// <summary>
	/// Clears the field before awaiting, so a concurrent or repeated call finds null and does not
	/// dispose the module twice.
	/// </summary>
	async ValueTask DisposeFocusModule()
	{
		IJSObjectReference? module = focusModule;
		focusModule = null;
		if (module is null)
		{
			return;
		}
		try
		{
			await module.InvokeVoidAsync("detachWorkspaceShortcuts");
			await module.DisposeAsync();
		}
		catch (JSDisconnectedException)
		{
		}
		catch (OperationCanceledException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
	}

	public async ValueTask DisposeAsync()
	{
		// Set first so that pending callbacks and after-render work stop before services are
		// unsubscribed.
		disposed = true;
		Cloud.MetadataChanged -= Updated;
		Sync.Changed -= Updated;
		Sync.ProgressChanged -= Updated;
		Runtime.Changed -= Updated;
		HudLinks.Changed -= Updated;
		await DisposeFocusModule();
		shortcutReceiver?.Dispose();
	}
}
