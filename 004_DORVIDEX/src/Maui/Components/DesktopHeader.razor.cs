/*
 * Renders the desktop top bar as a hand-built render tree containing a brand link to the main
 * content, the current workspace with a context label, and three buttons for connections,
 * workspace sync and the account. When more than one workspace exists, the workspace appears as a
 * grouped select; otherwise it appears as plain text. All data comes from parent parameters.
 * Derived properties turn the local service state and the online/sync flags into CSS state tokens,
 * icon names and translated labels on every render. The component handles no actions itself:
 * workspace selection and button clicks go back to the parent through event callbacks, so the
 * parent must update CurrentWorkspace and re-render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Contracts;

namespace DORVIDEX.Maui.Components;

public class DesktopHeader : DORVIDEX.Localization.LocalizedComponent
{
    /// <summary>
    /// BuildRenderTree reads CurrentWorkspace without null checks, so the parent must always supply
    /// it; the null-forgiving default only satisfies the compiler.
    /// </summary>
    [Parameter, EditorRequired] public CloudWorkspace CurrentWorkspace { get; set; } = null!;
    [Parameter] public IReadOnlyList<CloudWorkspace> Workspaces { get; set; } = [];
    [Parameter] public IReadOnlyList<CloudOrganization> Organizations { get; set; } = [];
    [Parameter] public bool Online { get; set; }
    [Parameter] public bool IsSynchronizing { get; set; }
    [Parameter] public bool RequiresAttention { get; set; }
    [Parameter] public string SyncStatus { get; set; } = "";
    /// <summary>
    /// This default applies until the parent passes a real status: a Stopped state, which
    /// ServiceLabel shows as the disconnected label and ServiceIcon as plug-connected.
    /// </summary>
    [Parameter] public LocalServiceStatus ServiceStatus { get; set; } = new(
        LocalServiceState.Stopped,
        DORVIDEX.Localization.UiText.T("Der lokale Dienst wurde noch nicht gestartet."));
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<ChangeEventArgs> WorkspaceChanged { get; set; }
    [Parameter] public EventCallback OpenWorkspace { get; set; }
    [Parameter] public EventCallback OpenAccount { get; set; }
    [Parameter] public EventCallback OpenConnections { get; set; }

    /// <summary>
    /// The lowercased enum name serves as a CSS suffix and data attribute; for example, Running
    /// becomes "running" and yields class service-is-running.
    /// </summary>
    private string ServiceState => ServiceStatus.State.ToString().ToLowerInvariant();
    /// <summary>
    /// Stopped, and any state not listed, falls to the default disconnected label.
    /// </summary>
    private string ServiceLabel => ServiceStatus.State switch
    {
        LocalServiceState.Running => DORVIDEX.Localization.UiText.T("Dienst bereit"),
        LocalServiceState.Starting => DORVIDEX.Localization.UiText.T("Dienst startet …"),
        LocalServiceState.Stopping => DORVIDEX.Localization.UiText.T("Dienst wird beendet …"),
        LocalServiceState.Failed => DORVIDEX.Localization.UiText.T("Dienst prüfen"),
        _ => DORVIDEX.Localization.UiText.T("Dienst getrennt")
    };
    private string ServiceIcon => ServiceStatus.State switch
    {
        LocalServiceState.Running => "circle-check",
        LocalServiceState.Failed => "alert-triangle",
        LocalServiceState.Starting or LocalServiceState.Stopping => "refresh",
        _ => "plug-connected"
    };

    /// <summary>
    /// The result groups the select options and also appears as the subtitle under the workspace.
    /// Personal workspaces get a fixed label. Other workspaces take the Name of the first
    /// organization whose Id equals OrganizationId, falling back to a generic organization label
    /// when none matches or that Name is null.
    /// </summary>
    private string WorkspaceContext(CloudWorkspace space)
        => space.Personal ? DORVIDEX.Localization.UiText.T("Persönlicher Workspace")
           : Organizations.FirstOrDefault(organization => organization.Id == space.OrganizationId)?.Name
           ?? DORVIDEX.Localization.UiText.T("Organisations-Workspace");
    /// <summary>
    /// Offline outranks every other flag, and when online an active sync outranks
    /// RequiresAttention. For example, Online, IsSynchronizing and RequiresAttention all true gives
    /// "running"; only Online true gives "connected".
    /// </summary>
    private string SyncState => Online ? IsSynchronizing ? "running" : RequiresAttention ? "attention" : "connected" : "offline";
    /// <summary>
    /// The labels are keyed on the token from SyncState; "connected" takes the default branch.
    /// </summary>
    private string SyncLabel => SyncState switch
    {
        "offline" => DORVIDEX.Localization.UiText.T("Offline verfügbar"),
        "running" => DORVIDEX.Localization.UiText.T("Wird synchronisiert"),
        "attention" => DORVIDEX.Localization.UiText.T("Abgleich prüfen"),
        _ => DORVIDEX.Localization.UiText.T("Cloud verbunden")
    };
    /// <summary>
    /// Icons follow the same tokens as SyncLabel, so a new state token needs a case in both
    /// switches.
    /// </summary>
    private string SyncIcon => SyncState switch
    {
        "offline" => "plug-connected",
        "running" => "refresh",
        "attention" => "alert-triangle",
        _ => "circle-check"
    };

    /// <summary>
    /// The chosen Guid is sent as a string in ChangeEventArgs.Value, so the parent's
    /// WorkspaceChanged handler receives the same shape as a raw change event and must parse it
    /// itself.
    /// </summary>
    private Task RequestWorkspaceChange(Guid workspaceId)
        => WorkspaceChanged.InvokeAsync(new ChangeEventArgs { Value = workspaceId.ToString() });

    /// <summary>
    /// Each sequence number is tied to one source position and must stay the same across renders so
    /// the diff can match frames; new nodes need new unique numbers rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "topbar desktop-header");

        builder.OpenElement(2, "a");
        builder.AddAttribute(3, "href", "#main-content");
        builder.AddAttribute(4, "class", "brand-plate");
        builder.AddAttribute(5, "aria-label", DORVIDEX.Localization.UiText.T("dorviDex – zum Inhalt"));
        builder.AddMarkupContent(6, "<span class=\"dorvidex-wordmark\" role=\"img\" aria-label=\"dorviDex\"></span>");
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    ");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "header-workspace");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "header-workspace-icon");
        builder.AddAttribute(12, "aria-hidden", "true");
        builder.OpenComponent<DorvidexIcon>(13);
        builder.AddComponentParameter(14, "Name", "stack");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n        ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "header-workspace-copy");
        // With zero or one workspace there is nothing to switch to, so only the current name is
        // shown.
        if (Workspaces.Count > 1)
        {
            builder.OpenElement(18, "select");
            builder.AddAttribute(19, "class", "workspace-select");
            builder.AddAttribute(20, "aria-label", DORVIDEX.Localization.UiText.T("Workspace wechseln"));
            builder.AddAttribute(21, "disabled", Disabled);
            builder.AddAttribute(22, "value", BindConverter.FormatValue(CurrentWorkspace.Id));
            // The binder converts the selected option value to a Guid and passes it to
            // RequestWorkspaceChange; nothing local changes, so the select keeps showing
            // CurrentWorkspace.Id until the parent supplies a new one.
            builder.AddAttribute(23, "onchange", EventCallback.Factory.CreateBinder(
                this,
                RuntimeHelpers.CreateInferredBindSetter<Guid>(RequestWorkspaceChange, CurrentWorkspace.Id),
                CurrentWorkspace.Id));
            // This tells the renderer that the onchange handler updates "value", keeping the
            // browser's selection and the render tree in step.
            builder.SetUpdatesAttributeName("value");
            // Workspaces are grouped by their context label, and groups keep the order in which
            // each label first appears.
            foreach (var group in Workspaces.GroupBy(WorkspaceContext))
            {
                var groupLabel = group.Key;
                // A non-empty label becomes an optgroup; an empty one leaves its options
                // ungrouped, and those options use their own sequence numbers.
                if (!string.IsNullOrEmpty(groupLabel))
                {
                    builder.OpenElement(24, "optgroup");
                    builder.AddAttribute(25, "label", groupLabel);
                    foreach (var workspace in group)
                    {
                        builder.OpenElement(26, "option");
                        builder.AddAttribute(27, "value", workspace.Id);
                        builder.AddContent(28, workspace.Name);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    foreach (var workspace in group)
                    {
                        builder.OpenElement(29, "option");
                        builder.AddAttribute(30, "value", workspace.Id);
                        builder.AddContent(31, workspace.Name);
                        builder.CloseElement();
                    }
                }
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(32, "strong");
            builder.AddAttribute(33, "class", "workspace-name");
            builder.AddContent(34, CurrentWorkspace.Name);
            builder.CloseElement();
        }

        // The context line is computed separately for the current workspace, so it also appears
        // when only the plain name is shown.
        var context = WorkspaceContext(CurrentWorkspace);
        if (!string.IsNullOrEmpty(context))
        {
            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "workspace-context");
            builder.AddContent(37, context);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n    ");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "topbar-account-actions");

        builder.OpenElement(41, "button");
        // The service button opens the connections view; its class and data attribute carry the
        // ServiceState token for styling.
        builder.AddAttribute(42, "class", "sync-summary service-summary service-is-" + ServiceState);
        builder.AddAttribute(43, "type", "button");
        builder.AddAttribute(44, "data-service-state", ServiceState);
        builder.AddAttribute(45, "disabled", Disabled);
        builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenConnections));
        // The detail text goes through UiText.T before it is used as the tooltip and, combined
        // with ServiceLabel, in the aria-label.
        builder.AddAttribute(47, "title", DORVIDEX.Localization.UiText.T(ServiceStatus.Detail));
        builder.AddAttribute(48, "aria-label", DORVIDEX.Localization.UiText.F(
            "Verbindungen öffnen: {0}. {1}",
            new object[] { ServiceLabel, DORVIDEX.Localization.UiText.T(ServiceStatus.Detail) }));
        builder.OpenComponent<DorvidexIcon>(49);
        builder.AddComponentParameter(50, "Name", ServiceIcon);
        builder.CloseComponent();
        builder.OpenElement(51, "span");
        builder.AddAttribute(52, "class", "sync-summary-text");
        builder.AddContent(53, ServiceLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(54, "\r\n        ");

        // The sync button mirrors the service button's structure but is driven by SyncState and
        // the SyncStatus text, and it opens the workspace.
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "sync-summary sync-is-" + SyncState);
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "data-sync-state", SyncState);
        builder.AddAttribute(59, "disabled", Disabled);
        builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWorkspace));
        builder.AddAttribute(61, "title", DORVIDEX.Localization.UiText.T(SyncStatus));
        builder.AddAttribute(62, "aria-label", DORVIDEX.Localization.UiText.F(
            "Workspace und Abgleich öffnen: {0}. {1}",
            new object[] { SyncLabel, DORVIDEX.Localization.UiText.T(SyncStatus) }));
        builder.OpenComponent<DorvidexIcon>(63);
        builder.AddComponentParameter(64, "Name", SyncIcon);
        builder.CloseComponent();
        builder.OpenElement(65, "span");
        builder.AddAttribute(66, "class", "sync-summary-text");
        builder.AddContent(67, SyncLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\r\n        ");

        // The account shortcut has a fixed icon and label; like the other buttons and the select,
        // it is disabled when Disabled is true.
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "account-shortcut");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "disabled", Disabled);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAccount));
        builder.OpenComponent<DorvidexIcon>(74);
        builder.AddComponentParameter(75, "Name", "user");
        builder.CloseComponent();
        builder.AddContent(76, DORVIDEX.Localization.UiText.T("Mein Konto"));
        builder.CloseElement();

        // These calls close the actions container and then the header; the closes must mirror the
        // opens in order, or the frame tree is malformed.
        builder.CloseElement();
        builder.CloseElement();
    }
}
