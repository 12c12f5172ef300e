/*
 * Mounts Studio inside LocalizedRoot and activates the UI language through the injected
 * UserPreferenceSync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Provides LocalizedRoot for desktop and activates language on init.
/// </summary>
public class DesktopRoot : DORVIDEX.Localization.LocalizedComponent
{
    [Inject]
    private DORVIDEX.Maui.Cloud.UserPreferenceSync Preferences { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DORVIDEX.Localization.LocalizedRoot>(0);
        builder.AddComponentParameter(1, "ComponentType", typeof(Studio));
        builder.CloseComponent();
    }

    /// <summary>
    /// OnInitialized runs before the first render, so the language is set before LocalizedRoot and
    /// Studio draw.
    /// </summary>
    protected override void OnInitialized()
    {
        Preferences.ActivateLanguage();
    }
}
