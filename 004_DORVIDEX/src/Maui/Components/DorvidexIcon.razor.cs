/*
 * Code-behind for a localized icon component that requires a caller-supplied Name.
 */
using Microsoft.AspNetCore.Components;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

public partial class DorvidexIcon : LocalizedComponent
{
    [Parameter, EditorRequired] public string Name { get; set; } = "";
}
