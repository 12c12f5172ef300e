/*
 * Wraps a textarea that a browser-side editor takes over through JS interop. The first render
 * after an IJSRuntime is found mounts the editor with the element, a .NET callback reference and
 * localized labels. Later renders push value, placeholder and labels only when they differ from
 * what was last sent. Edits come back through OnMarkdownChanged, which stores Value and raises
 * ValueChanged; before mounting, the plain textarea's input event feeds that same path. FlushAsync
 * asks the script to push pending edits, and DisposeAsync destroys the editor and releases the
 * callback reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// HUD-Schnittstelle zum gebündelten Rich-Text-Editor.
/// </summary>
public class MarkdownField : LocalizedComponent, IAsyncDisposable
{
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Value { get; set; } = "";
    [Parameter] public EventCallback<string> ValueChanged { get; set; }
    [Parameter] public string? Placeholder { get; set; }
    [Parameter] public string ContentLanguage { get; set; } = "en";
    [Parameter] public int Rows { get; set; } = 5;
    [Inject] private IServiceProvider Services { get; set; } = null!;

    /// <summary>
    /// A fresh Guid per instance keeps the label's for and the textarea's id paired when several
    /// fields render on one page.
    /// </summary>
    private readonly string fieldId = "hud-markdown-" + Guid.NewGuid().ToString("N");
    private ElementReference textarea;
    private DotNetObjectReference<MarkdownField>? receiver;
    private IJSRuntime? javascript;
    private bool mounted;
    private bool disposed;
    /// <summary>
    /// These hold what was last handed to the script; OnAfterRenderAsync compares against them so
    /// it calls update only when something actually changed.
    /// </summary>
    private string? sentValue;
    private string? sentPlaceholder;
    private string? sentLanguage;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "hud-listing-markdown-field");
        __builder.OpenElement(2, "label");
        __builder.AddAttribute(3, "for", fieldId);
        __builder.AddContent(4, Label);
        __builder.CloseElement();
        __builder.AddMarkupContent(5, "\r\n    ");
        __builder.OpenElement(6, "textarea");
        __builder.AddAttribute(7, "id", fieldId);
        __builder.AddAttribute(8, "data-markdown-editor");
        // This limit matches the maxLength message passed to the script in Labels.
        __builder.AddAttribute(9, "maxlength", "8000");
        __builder.AddAttribute(10, "rows", (object?)Rows);
        __builder.AddAttribute(11, "value", Value);
        __builder.AddAttribute(12, "placeholder", Placeholder);
        __builder.AddAttribute(13, "lang", ContentLanguage);
        __builder.AddAttribute(14, "aria-label", Label);
        __builder.AddAttribute(15, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, Input));
        __builder.AddElementReferenceCapture(16, __value => { textarea = __value; });
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>
    /// Builds a new anonymous object on each call, so mount and update always carry texts in the
    /// current UiText language.
    /// </summary>
    private object Labels() => new
    {
        visual = UiText.T("Visuell"),
        markdown = UiText.T("Markdown"),
        bold = UiText.T("Fett"),
        italic = UiText.T("Kursiv"),
        heading = UiText.T("Überschrift"),
        list = UiText.T("Aufzählung"),
        orderedList = UiText.T("Nummerierte Liste"),
        quote = UiText.T("Zitat"),
        link = UiText.T("Link"),
        unlink = UiText.T("Link entfernen"),
        undo = UiText.T("Rückgängig"),
        redo = UiText.T("Wiederholen"),
        apply = UiText.T("Übernehmen"),
        cancel = UiText.T("Abbrechen"),
        url = UiText.T("Link-URL (https://…)"),
        invalidUrl = UiText.T("Bitte eine vollständige HTTP- oder HTTPS-URL ohne Zugangsdaten eingeben."),
        maxLength = UiText.T("Maximal 8.000 Zeichen."),
        unsupported = UiText.T("Dieser Inhalt verwendet erweiterte Markdown-Syntax. Bitte in der Markdown-Ansicht bearbeiten; der Originaltext bleibt erhalten."),
        fallbackLanguage = UiText.T("Englischer Fallback (en)"),
        placeholder = UiText.T("Text eingeben …"),
        characters = UiText.T("Zeichen")
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (disposed) return;
        // Resolved lazily from the service provider; if no IJSRuntime is registered, the component
        // stays a plain textarea and never mounts.
        if (javascript is null) javascript = Services.GetService(typeof(IJSRuntime)) as IJSRuntime;
        if (javascript is null) return;
        try
        {
            if (!mounted)
            {
                receiver ??= DotNetObjectReference.Create(this);
                await javascript.InvokeVoidAsync("dorvidexHudMarkdown.mount", textarea, receiver, Labels());
                // Set only after the mount call returns, so a caught interop failure leaves it
                // false and the next render retries the mount.
                mounted = true;
            }
            else if (sentValue != Value || sentPlaceholder != Placeholder
                || sentLanguage != UiText.Language)
            {
                await javascript.InvokeVoidAsync("dorvidexHudMarkdown.update", textarea, Value, Placeholder, Labels());
            }
            // Recorded after both the mount and the update branch, so the first update happens
            // only once a value differs from what mount received.
            sentValue = Value;
            sentPlaceholder = Placeholder;
            sentLanguage = UiText.Language;
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Before mounting, typing in the raw textarea is forwarded; once mounted, input events are
    /// ignored because the editor reports through OnMarkdownChanged.
    /// </summary>
    private Task Input(ChangeEventArgs change) => mounted ? Task.CompletedTask : OnMarkdownChanged(change.Value?.ToString() ?? "");

    [JSInvokable]
#pragma warning disable CA1030 // Browser-Callback; kein normales .NET-Ereignis.
    public async Task OnMarkdownChanged(string value)
    {
        if (disposed) return;
        Value = value;
        // Marking the received value as sent keeps the following render from echoing the same text
        // back to the editor.
        sentValue = value;
        await ValueChanged.InvokeAsync(value);
    }

    public async Task<bool> FlushAsync()
    {
        if (disposed) return false;
        // Nothing to flush counts as success; false is returned only after disposal or a caught
        // interop failure.
        if (!mounted || javascript is null) return true;
        try { await javascript.InvokeVoidAsync("dorvidexHudMarkdown.flushAll"); return true; }
        catch (JSDisconnectedException) { return false; }
        catch (OperationCanceledException) { return false; }
        catch (JSException) { return false; }
    }

    public async ValueTask DisposeAsync()
    {
        // Set first so renders and callbacks arriving during or after disposal return early.
        disposed = true;
        try
        {
            if (mounted && javascript is not null) await javascript.InvokeVoidAsync("dorvidexHudMarkdown.destroy", textarea);
        }
        catch (JSDisconnectedException) { }
        catch (OperationCanceledException) { }
        catch (JSException) { }
        finally
        {
            // Runs even when destroy throws, so the callback reference is always released.
            receiver?.Dispose();
            receiver = null;
        }
    }
#pragma warning restore CA1030
}
