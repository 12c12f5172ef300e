/*
 * Lists startup configs from an injected store and lets the user create or edit one at a time,
 * then save or discard it, reporting the editing flag to the parent. The list reloads on
 * initialization and whenever the store raises Changed, marshalled onto the renderer through
 * InvokeAsync; Dispose unsubscribes. Unsaved changes block starting another edit. After each mode
 * switch, focus moves to the name input or the heading on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Local;
using DORVIDEX.Localization;
namespace DORVIDEX.Maui.Components;

public partial class StartupConfigManagement : LocalizedComponent, IDisposable
{
    [Inject] private StartupConfigStore Store { get; set; } = null!;
    [Parameter] public string SelectedId { get; set; } = "";
    [Parameter] public EventCallback<string> SelectedIdChanged { get; set; }
    [Parameter] public EventCallback<bool> EditingChanged { get; set; }
    private StartupConfig[] configs = [];
    private StartupConfig? original;
    private string name = "", content = "";
    private long messageRevision;
    private string messageValue = null!;
    /// <summary>
    /// Each assignment bumps messageRevision, so setting the same text twice still counts as a new
    /// message.
    /// </summary>
    private string message
    {
        get => messageValue;
        set { messageValue = value; messageRevision++; }
    }
    private bool editing, confirmDiscard;
    public bool HasChanges { get; private set; }
    private bool hasError, focusPending;
    private ElementReference nameInput, heading;
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only renders after a mode switch move focus; the flag is cleared before awaiting so a
        // later render does not focus again.
        if (!focusPending) return;
        focusPending = false;
        // Focus fails if the JS connection has dropped, and that case is ignored.
        try { await (editing ? nameInput : heading).FocusAsync(); } catch (Microsoft.JSInterop.JSDisconnectedException) { }
    }
    protected override void OnInitialized() { Reload(); Store.Changed += Updated; }
    private void Reload()
    {
        try { configs = Store.List(); }
        catch (Exception ex) { message = ex.Message; hasError = true; }
    }
    private void Updated() => InvokeAsync(() => { Reload(); StateHasChanged(); });
    private bool CanEdit()
    {
        // With unsaved changes, sets an error message and refuses the switch.
        if (!HasChanges) return true;
        message = UiText.T("Bitte die aktuellen Änderungen zuerst speichern oder verwerfen."); hasError = true; return false;
    }

    private void NotifyState() => EditingChanged.InvokeAsync(editing);

    private void New()
    {
        if (!CanEdit()) return;
        original = null; name = content = ""; editing = true; focusPending = true; message = ""; confirmDiscard = false;
        NotifyState();
    }
    private void Edit(StartupConfig config)
    {
        if (!CanEdit()) return;
        original = config; name = config.Name; content = config.Content; editing = true; focusPending = true; message = ""; confirmDiscard = false;
        NotifyState();
    }
    private void MarkDirty() { HasChanges = true; confirmDiscard = false; NotifyState(); }
    /// <summary>
    /// A form without changes closes at once; a changed one needs a second confirming call.
    /// </summary>
    private void RequestDiscard() { if (HasChanges) confirmDiscard = true; else Discard(); }

    private void Discard() { editing = false; focusPending = true; HasChanges = false; original = null; message = ""; confirmDiscard = false; NotifyState(); }
    private void Save()
    {
        try
        {
            // HasChanges and editing are cleared only if the store save succeeds; on failure the
            // form stays open and shows the error.
            Store.Save(original, name, content); HasChanges = false; editing = false; focusPending = true; hasError = false; confirmDiscard = false;
            message = UiText.T("Config gespeichert."); NotifyState();
        }
        catch (Exception ex) { message = ex.Message; hasError = true; }
    }
    public void Dispose() => Store.Changed -= Updated;
}
