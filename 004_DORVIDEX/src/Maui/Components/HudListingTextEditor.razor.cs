/*
 * Renders a multilingual text editor for a listing, with one Draft per language in the
 * parent-owned Translations list, a row of language buttons, a form to add a language, and the
 * fields of the selected Draft. Text inputs and MarkdownField children write straight into that
 * Draft through setter callbacks, so edits land in the parent's list. Before the language changes,
 * FlushAsync must succeed; it pushes pending Description text out of its rich-text editor.
 * OnParametersSet makes sure an "en" Draft exists, because every non-English field falls back to
 * the English value and shows it as a placeholder.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using System.Text.RegularExpressions;

namespace DORVIDEX.Maui.Components;

public class HudListingTextEditor : LocalizedComponent
{
    [Parameter]
    public EventCallback<string> LanguageChanged { get; set; }

    /// <summary>
    /// The Draft being edited, or null when no row matches the selected language code; the
    /// comparison is exact and case-sensitive.
    /// </summary>
    private HudListingTextEditor.Draft? Current => Translations.FirstOrDefault(t => t.Language == language);

    /// <summary>
    /// Gives the English value of one field as a placeholder hint. It returns null while English
    /// itself is being edited, when there is no "en" row, or when the English value is blank. For
    /// example, a German row whose English Author is "Sample" shows "Sample" greyed out.
    /// </summary>
    private string? EnglishPlaceholder(Func<HudListingTextEditor.Draft, string?> field)
    {
        if (language == "en") return null;
        var english = Translations.FirstOrDefault(t => t.Language == "en");
        return english is null || string.IsNullOrWhiteSpace(field(english)) ? null : field(english);
    }
    /// <summary>
    /// The selected language code. It starts at "en", and OnParametersSet guarantees that row
    /// exists.
    /// </summary>
    private string language = "en";
    /// <summary>
    /// Bound text of the add-language input. It is kept non-null so ValidLanguage can trim it
    /// without a null check.
    /// </summary>
    private string newLanguage = "";
    [Parameter, EditorRequired]
    public List<Draft> Translations { get; set; } = new();

    /// <summary>
    /// Reference captures of the child editors. They are reassigned whenever the keyed field block
    /// below is rebuilt for another language.
    /// </summary>
    private MarkdownField? descriptionEditor;
    private MarkdownField? termsEditor;
    private MarkdownField? licenseEditor;
    /// <summary>
    /// Set by FlushAsync when the Description editor could not commit its text; it drives the alert
    /// paragraph.
    /// </summary>
    private bool flushFailed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hud-listing-text-editor");

        builder.OpenElement(2, "p");
        builder.AddAttribute(3, "class", "support");
        builder.AddContent(4, UiText.T("Alle Angaben sind derzeit optional. Für jede übersetzte Angabe muss eine englische Fassung (en) vorhanden sein."));
        builder.CloseElement();

        if (flushFailed)
        {
            builder.OpenElement(5, "p");
            builder.AddAttribute(6, "class", "support");
            builder.AddAttribute(7, "role", "alert");
            builder.AddContent(8, UiText.T("Die letzte Textänderung konnte noch nicht übernommen werden. Bitte erneut versuchen."));
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "hud-listing-language-control");
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "hud-listing-language-caption");
        builder.AddContent(13, UiText.T(""));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "language-picker is-compact hud-listing-language-picker");
        builder.AddAttribute(17, "role", "group");
        builder.AddAttribute(18, "aria-label", UiText.T(""));
        // One toggle button per Draft. aria-pressed marks the selected one, and each click handler
        // captures its own row's code.
        foreach (var row in Translations)
        {
            var label = LanguageLabel(row.Language);
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "language-choice");
            builder.AddAttribute(22, "value", row.Language);
            builder.AddAttribute(23, "lang", row.Language);
            builder.AddAttribute(24, "aria-label", label);
            builder.AddAttribute(25, "title", label);
            builder.AddAttribute(26, "aria-pressed", language == row.Language ? "true" : "false");
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectLanguage(row.Language)));
            // The flag SVG goes in as raw markup, not as escaped text.
            builder.AddContent(28, new MarkupString(LanguageFlags.ContentSvg(row.Language)));
            builder.OpenElement(29, "span");
            builder.AddContent(30, row.Language.ToUpperInvariant());
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n        ");

        builder.OpenElement(32, "details");
        builder.AddAttribute(33, "class", "hud-listing-language-add");
        builder.OpenElement(34, "summary");
        builder.AddAttribute(35, "title", UiText.T("Sprache hinzufügen"));
        builder.AddAttribute(36, "aria-label", UiText.T("Sprache hinzufügen"));
        builder.AddMarkupContent(37, "<span aria-hidden=\"true\">+</span>");
        builder.CloseElement();
        builder.AddMarkupContent(38, "\r\n            ");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "cloud-form hud-listing-language-form");
        builder.OpenElement(41, "label");
        builder.AddContent(42, UiText.T("Weitere Sprache (z. B. de, fr, pt-BR)"));
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "maxlength", "63");
        builder.AddAttribute(45, "autocapitalize", "none");
        builder.AddAttribute(46, "spellcheck", "false");
        builder.AddAttribute(47, "value", BindConverter.FormatValue(newLanguage));
        // Updates newLanguage on every keystroke, so the Add button's disabled state tracks the
        // input while typing.
        builder.AddAttribute(48, "oninput", EventCallback.Factory.CreateBinder(this, value => newLanguage = value ?? "", newLanguage));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(49, "\r\n                ");
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "type", "button");
        // ValidLanguage runs on each render, so an invalid code keeps the button disabled.
        builder.AddAttribute(52, "disabled", !ValidLanguage(newLanguage));
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLanguage));
        builder.AddContent(54, UiText.T("Sprache hinzufügen"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        var entry = Current;
        if (entry is not null)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "hud-listing-fields");
            // Keying the block by language makes Blazor discard and rebuild the fields and
            // MarkdownField children on a language switch instead of reusing them. Editor state
            // and captured references therefore always belong to the shown Draft.
            builder.SetKey(entry.Language);
            if (language != "en")
            {
                builder.OpenElement(57, "p");
                builder.AddAttribute(58, "class", "support hud-listing-fallback-hint");
                builder.AddContent(59, UiText.T("Leere Angaben verwenden die englische Fassung. Der englische Text wird nur als Platzhalter angezeigt."));
                builder.CloseElement();
            }

            AddMarkdownField(builder, 60, UiText.T("Beschreibung"), entry.Language, EnglishPlaceholder(t => t.Description), null,
                entry.Description, value => entry.Description = value, editor => descriptionEditor = (MarkdownField)editor);
            builder.AddMarkupContent(68, "\r\n            ");

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "cloud-form hud-listing-author-fields");
            AddTextInput(builder, 71, UiText.T("Autor"), null, "200", EnglishPlaceholder(t => t.Author),
                entry.Author, value => entry.Author = value);
            builder.AddMarkupContent(79, "\r\n                ");
            AddTextInput(builder, 80, UiText.T("Autor-URL"), "url", "2048", EnglishPlaceholder(t => t.AuthorUrl) ?? "https://",
                entry.AuthorUrl, value => entry.AuthorUrl = value);
            builder.AddMarkupContent(88, "\r\n                ");
            AddTextInput(builder, 89, UiText.T("Impressum-URL"), "url", "2048", EnglishPlaceholder(t => t.ImprintUrl) ?? "https://",
                entry.ImprintUrl, value => entry.ImprintUrl = value);
            builder.AddMarkupContent(97, "\r\n                ");
            AddTextInput(builder, 98, UiText.T("Datenschutz-URL"), "url", "2048", EnglishPlaceholder(t => t.PrivacyUrl) ?? "https://",
                entry.PrivacyUrl, value => entry.PrivacyUrl = value);
            builder.CloseElement();
            builder.AddMarkupContent(106, "\r\n            ");

            builder.OpenElement(107, "details");
            builder.AddAttribute(108, "class", "hud-listing-legal-editor");
            builder.OpenElement(109, "summary");
            builder.AddContent(110, UiText.T("Nutzungsbedingungen und Lizenz (optional)"));
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n                ");
            AddMarkdownField(builder, 112, UiText.T("Nutzungsbedingungen"), entry.Language, EnglishPlaceholder(t => t.Terms), 4,
                entry.Terms, value => entry.Terms = value, editor => termsEditor = (MarkdownField)editor);
            builder.AddMarkupContent(120, "\r\n                ");
            AddMarkdownField(builder, 121, UiText.T("Lizenz"), entry.Language, EnglishPlaceholder(t => t.License), 4,
                entry.License, value => entry.License = value, editor => licenseEditor = (MarkdownField)editor);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers sequence through sequence+7, so callers leave gaps of nine (71, 80,
    /// 89, 98). That keeps the numbers unique and steady across renders.
    /// </summary>
    private void AddTextInput(RenderTreeBuilder builder, int sequence, string label, string? type, string maxLength,
        string? placeholder, string value, Action<string> setValue)
    {
        builder.OpenElement(sequence, "label");
        builder.AddContent(sequence + 1, label);
        builder.OpenElement(sequence + 2, "input");
        builder.AddAttribute(sequence + 3, "type", type);
        builder.AddAttribute(sequence + 4, "maxlength", maxLength);
        builder.AddAttribute(sequence + 5, "placeholder", placeholder);
        builder.AddAttribute(sequence + 6, "value", BindConverter.FormatValue(value));
        // A null from the binder is stored as "", which keeps Draft fields non-null.
        builder.AddAttribute(sequence + 7, "oninput", EventCallback.Factory.CreateBinder(this, changed => setValue(changed ?? ""), value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Takes sequence numbers sequence through sequence+7. Rows is passed only when given, so the
    /// Description field (rows null) uses MarkdownField's own default.
    /// </summary>
    private void AddMarkdownField(RenderTreeBuilder builder, int sequence, string label, string contentLanguage,
        string? placeholder, int? rows, string value, Action<string> setValue, Action<object> capture)
    {
        builder.OpenComponent<MarkdownField>(sequence);
        builder.AddComponentParameter(sequence + 1, "Label", label);
        builder.AddComponentParameter(sequence + 2, "ContentLanguage", contentLanguage);
        builder.AddComponentParameter(sequence + 3, "Placeholder", placeholder);
        if (rows is int count) builder.AddComponentParameter(sequence + 4, "Rows", count);
        builder.AddComponentParameter(sequence + 5, "Value", value);
        builder.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        // The capture callback stores the new instance in the matching editor field each time the
        // component is created.
        builder.AddComponentReferenceCapture(sequence + 7, capture);
        builder.CloseComponent();
    }

    /// <summary>Flushes the active (possibly unblurred) Description rich-text buffer into
    /// Translations[language].Description.</summary>
    public async Task<bool> FlushAsync()
    {
        // Only the Description editor is asked to flush; when it has not been captured yet, the
        // flush counts as successful. The result clears or sets flushFailed, so one successful
        // retry hides the alert.
        bool ok = descriptionEditor == null || await descriptionEditor.FlushAsync();
        flushFailed = !ok;
        // A re-render is forced only on failure, to show the alert right away. When the flush
        // succeeds, the calling event handler re-renders anyway.
        if (!ok) StateHasChanged();
        return ok;
    }

    protected override void OnParametersSet()
    {
        // Inserts at index 0 of the parent's own list, so the English row sits first in the picker
        // and exists for the placeholders.
        if (!Translations.Any(t => t.Language == "en")) Translations.Insert(0, new Draft("en"));
        // If the parent passes a list without the selected language, the editor falls back to
        // English instead of showing no fields.
        if (Current is null) language = "en";
    }

    /// <summary>
    /// Mutable working copy of one translation. Every text property is non-null, and From turns
    /// nulls from a stored HudTranslation into "". Input turns the Draft back into a
    /// HudTranslationInput with the same eight values.
    /// </summary>
    public sealed class Draft
    {
        public Draft(string language)
        {
            Language = language;
            Description = "";
            Author = "";
            AuthorUrl = "";
            ImprintUrl = "";
            PrivacyUrl = "";
            Terms = "";
            License = "";
        }
        public string Language { get; set; }
        public string Description { get; set; }
        public string Author { get; set; }
        public string AuthorUrl { get; set; }
        public string ImprintUrl { get; set; }
        public string PrivacyUrl { get; set; }
        public string Terms { get; set; }
        public string License { get; set; }
        public HudTranslationInput Input() => new(Language, Description, Author, AuthorUrl, ImprintUrl, PrivacyUrl, Terms, License);
        public static Draft From(HudTranslation row) => new(row.Language)
        {
            Description = row.Description ?? "", Author = row.Author ?? "", AuthorUrl = row.AuthorUrl ?? "", ImprintUrl = row.ImprintUrl ?? "",
            PrivacyUrl = row.PrivacyUrl ?? "", Terms = row.Terms ?? "", License = row.License ?? ""
        };
    }

    /// <summary>
    /// Accepts a primary subtag of two to eight letters, or a single x or i, followed by any number
    /// of hyphenated subtags of one to eight letters or digits. The trimmed length must be at most
    /// 63. For example, "pt-BR" passes, while "p" and "de_" fail.
    /// </summary>
    private static bool ValidLanguage(string value) => Regex.IsMatch(value.Trim(), "\\A(?:[a-zA-Z]{2,8}|[xXiI])(?:-[a-zA-Z0-9]{1,8})*\\z") && value.Trim().Length <= 63;

    /// <summary>
    /// Only en and de get names; any other code is shown in upper case, so "pt-br" becomes "PT-BR".
    /// </summary>
    private static string LanguageLabel(string value) => value switch
    {
        "en" => "English",
        "de" => "Deutsch",
        _ => value.ToUpperInvariant()
    };

    private async Task SelectLanguage(string value)
    {
        // An unknown code is ignored. If the flush fails, the current language stays selected so
        // the unsaved Description text is not lost.
        if (!Translations.Any(t => t.Language == value) || !await FlushAsync()) return;
        language = value;
        await LanguageChanged.InvokeAsync(language);
    }

    private async Task AddLanguage()
    {
        // Validation and the flush both come before any state change, so a failed flush leaves
        // both the typed code and the selection as they were.
        if (!ValidLanguage(newLanguage) || !await FlushAsync()) return;
        // Normalizes by trimming and lower-casing, so " FR " becomes "fr".
        language = newLanguage.Trim().ToLowerInvariant();
        // A code that already exists is only selected, not added a second time. The input is then
        // cleared and the parent is told about the new selection.
        if (!Translations.Any(t => t.Language == language)) Translations.Add(new Draft(language));
        newLanguage = "";
        await LanguageChanged.InvokeAsync(language);
    }
}
