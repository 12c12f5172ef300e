/*
 * Renders a group of two flag buttons that switch the interface between German ("de") and English
 * ("en") by passing the chosen code to the injected preference sync. The button whose code matches
 * the current language is marked pressed, and the group's tooltip changes depending on whether a
 * cloud profile is present.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Localization;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Maui.Components;

public class LanguagePicker : LocalizedComponent
{
    [Parameter] public bool Compact { get; set; }

    [Inject] private CloudSession Cloud { get; set; } = default!;
    [Inject] private UserPreferenceSync Preferences { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants so Blazor's diff can match frames across renders,
        // so keep them unique and increasing when adding markup.
        builder.OpenElement(0, "div");
        // When Compact is false, the null concatenates as an empty string, which leaves
        // "language-picker " with a trailing space.
        builder.AddAttribute(1, "class", "language-picker " + (Compact ? "is-compact" : null));
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", UiText.T("Sprache der Benutzeroberfläche"));
        builder.AddAttribute(4, "title", UiText.T(Cloud.Profile is null
            ? "Die Sprache wird nach der Anmeldung mit deinem Benutzerkonto synchronisiert."
            : "Die Sprache wird für dein Benutzerkonto mit der Cloud synchronisiert."));

        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "language-choice");
        builder.AddAttribute(8, "aria-label", "Deutsch");
        builder.AddAttribute(9, "title", "Deutsch");
        // Recomputed on every render by comparing the current language code with "de".
        builder.AddAttribute(10, "aria-pressed", UiText.Language == "de" ? "true" : "false");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preferences.SelectLanguage("de")));
        // Casting to MarkupString inserts the SVG as raw markup instead of escaped text.
        builder.AddContent(12, (MarkupString)LanguageFlags.Svg("de"));
        builder.CloseElement();

        // Literal whitespace keeps a gap between the two inline buttons.
        builder.AddMarkupContent(13, "\r\n    ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "class", "language-choice");
        builder.AddAttribute(17, "aria-label", "English");
        builder.AddAttribute(18, "title", "English");
        builder.AddAttribute(19, "aria-pressed", UiText.Language == "en" ? "true" : "false");
        builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Preferences.SelectLanguage("en")));
        builder.AddContent(21, (MarkupString)LanguageFlags.Svg("en"));
        builder.CloseElement();

        builder.CloseElement();
    }
}
