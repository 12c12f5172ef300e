/*
 * Hosts a component chosen at runtime and cascades the current interface language to it under the
 * name LocalizedComponent reads. It re-renders whenever UiText raises Changed. After each render
 * it passes the language and two translated texts to a JavaScript module.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace DORVIDEX.Localization;

public sealed class LocalizedRoot : ComponentBase, IDisposable
{
    [Inject]
    public IJSRuntime JS { get; set; } = null!;

    [Parameter, EditorRequired]
    public Type ComponentType { get; set; } = null!;

    [Parameter]
    public IDictionary<string, object>? Parameters { get; set; }

    protected override void OnInitialized()
        => UiText.Changed += Refresh;

    /// <summary>
    /// Changed can be raised from any thread, so the re-render is marshalled through InvokeAsync,
    /// and the returned task is discarded.
    /// </summary>
    private void Refresh()
        => _ = InvokeAsync(StateHasChanged);

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        try
        {
            // Runs after every render, not only the first, so the page picks up a language switch.
            // Disconnects and cancellations are ignored.
            var module = await JS.InvokeAsync<IJSObjectReference>("import", "./interface-language.js");
            await module.InvokeVoidAsync("apply", UiText.Language, UiText.T("Dein Arbeitsplatz wird geladen …"), UiText.T("Die Oberfläche konnte nicht aktualisiert werden. Bitte die App neu starten."));
            await module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
        catch (OperationCanceledException)
        {
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<string>>(0);
        builder.AddAttribute(1, "Name", "InterfaceLanguage");
        // Supplying a new value here on re-render is what pushes a changed language down to
        // descendants.
        builder.AddAttribute(2, "Value", UiText.Language);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(child =>
        {
            child.OpenComponent<DynamicComponent>(0);
            child.AddAttribute(1, "Type", ComponentType);
            child.AddAttribute(2, "Parameters", Parameters);
            child.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Unsubscribing stops the static event from holding on to this component after disposal.
    /// </summary>
    public void Dispose()
        => UiText.Changed -= Refresh;
}
