/*
 * Renders update state, re-rendering on each Updates.Changed event and exposing Check and Install
 * to the markup.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Maui.Updates;

namespace DORVIDEX.Maui.Components;

public partial class DesktopUpdatePanel : IDisposable
{
    [Inject] DesktopUpdates Updates { get; set; } = default!;
    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Compact { get; set; }
    [Parameter] public bool Notifications { get; set; } = true;

    protected override async Task OnInitializedAsync()
    {
        Updates.Changed += Changed;
        await Updates.InitializeAsync();
    }
    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's context whichever thread raises Changed.
    /// </summary>
    void Changed() => _ = InvokeAsync(StateHasChanged);
    Task Check() => Updates.CheckAsync();
    Task Install() => Updates.DownloadAndLaunchAsync();
    public void Dispose() => Updates.Changed -= Changed;
}
