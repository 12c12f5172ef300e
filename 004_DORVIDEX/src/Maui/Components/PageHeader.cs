using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// The standard screen header above every entry surface's content region: an optional
/// leading icon or back link, the for-later-return title, an optional short description,
/// and optional trailing actions.
/// </summary>
public class PageHeader : LocalizedComponent
{
    /// <summary>
    /// The persistent caption, or <c>null</c> when the title alone is enough.
    /// </summary>
    [Parameter] public string? Description { get; set; }

    /// <summary>
    /// The leading affordance at icon size — a search back link on the search panel.
    /// Hub screens pass none: their icon belongs to the navigation list on the same
    /// surface and repeating it in the title would be decoration, not wayfinding.
    /// </summary>
    [Parameter] public RenderFragment? Leading { get; set; }

    /// <summary>
    /// Trailing page actions — the Abmelden affordance on the start page.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Rendered as the page's h1 even when empty.
    /// </summary>
    [Parameter, EditorRequired] public string Title { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "page-header");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "page-header-identity");
        // Sequence numbers stay fixed whether or not the optional parts render, so the differ can
        // match elements across renders.
        if (Leading is not null)
        {
            __builder.AddContent(4, Leading);
        }
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "page-header-copy");
        __builder.OpenElement(7, "h1");
        __builder.AddContent(8, Title);
        __builder.CloseElement();
        // A null, empty or whitespace-only description emits no paragraph at all rather than an
        // empty one.
        if (!string.IsNullOrWhiteSpace(Description))
        {
            __builder.OpenElement(9, "p");
            __builder.AddContent(10, Description);
            __builder.CloseElement();
        }
        // Closes the copy block, then the identity block, so the actions sit beside the identity
        // group inside the header.
        __builder.CloseElement();
        __builder.CloseElement();
        // The actions container is rendered only when actions are supplied, so headers without
        // them carry no empty trailing element.
        if (ChildContent is not null)
        {
            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "page-header-actions");
            __builder.AddContent(13, ChildContent);
            __builder.CloseElement();
        }
        __builder.CloseElement();
    }
}
