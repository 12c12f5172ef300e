/*
 * Base component that receives the cascaded interface language, defaulting to the current UiText
 * language.
 */
using Microsoft.AspNetCore.Components;

namespace DORVIDEX.Localization;

public class LocalizedComponent : ComponentBase
{
    [CascadingParameter(Name = "InterfaceLanguage")]
    public string InterfaceLanguage { get; set; } = UiText.Language;
}
