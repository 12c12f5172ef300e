/*
 * Builds an about page directly as a render tree: a page header, then a workspace holding a
 * product section and a keyboard reference. BuildRenderTree opens the outer section and the
 * workspace div, then calls the two section builders in order, then closes both elements. Each
 * helper must therefore leave its own elements balanced. The keyboard section lists shortcuts as
 * dt/dd pairs through AddShortcut, which takes key labels as a RenderFragment from Markup,
 * AltRange, Ctrl or an inline lambda. Text passed through UiText.T goes in with AddContent, while
 * fixed key labels are written as raw markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Components;

/// <summary>
/// Only BuildRenderTree is an instance member; the helpers are static and write solely into the
/// builder they receive.
/// </summary>
public class AboutDorvidex : LocalizedComponent
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer's diff can match frames
        // across renders; each method keeps its own range (0–6, 10–21, 30–37, 50–54).
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "about-page");

        // PageHeader takes Title and Description as parameters and is closed before the workspace
        // div opens, so it is not nested inside it.
        builder.OpenComponent<PageHeader>(2);
        builder.AddComponentParameter(3, "Title", UiText.T("Über dorviDex"));
        builder.AddComponentParameter(4, "Description", UiText.T("priravio’s Observer Utility · Werkzeuge für CS2-Observer und Caster."));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "about-workspace");

        BuildProductSection(builder);
        BuildKeyboardSection(builder);

        // The first CloseElement ends the workspace div and the second ends the outer section
        // opened at the top.
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void BuildProductSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "about-product");
        // The brand block is a fixed string inserted unencoded; the wordmark span has no text, so
        // role img with an aria-label carries its name.
        builder.AddMarkupContent(12, "<div class=\"about-brand\"><span class=\"brand-plate\"><span class=\"dorvidex-wordmark\" role=\"img\" aria-label=\"dorviDex\"></span></span><p>priravio’s Observer Utility</p></div>");

        builder.OpenElement(13, "h2");
        builder.AddContent(14, UiText.T("Dein Cast-Arbeitsplatz"));
        builder.CloseElement();

        builder.OpenElement(15, "p");
        builder.AddContent(16, UiText.T("Matches und Kader verwalten, CS2 mit HLAE starten, den Observer steuern und HUDs für Overlay oder OBS ausgeben."));
        builder.CloseElement();

        // The update panel is always rendered here with Visible true and Notifications false.
        builder.OpenComponent<DesktopUpdatePanel>(17);
        builder.AddComponentParameter(18, "Visible", true);
        builder.AddComponentParameter(19, "Notifications", false);
        builder.CloseComponent();

        // Both support lines are raw markup whose links open in a new tab with noopener
        // noreferrer.
        builder.AddMarkupContent(20, "<p class=\"support\"><a href=\"https://ndi.video/\" target=\"_blank\" rel=\"noopener noreferrer\">NDI®</a> · NDI® is a registered trademark of Vizrt NDI AB</p>");
        builder.AddMarkupContent(21, "<p class=\"support\"><a href=\"https://ffmpeg.org/\" target=\"_blank\" rel=\"noopener noreferrer\">FFmpeg</a> · LGPL 2.1+ · <code>licenses/FFmpeg</code></p>");
        builder.CloseElement();
    }

    private static void BuildKeyboardSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "about-keyboard");
        // aria-labelledby refers to the id set on the h2 below, so both values must change
        // together.
        builder.AddAttribute(32, "aria-labelledby", "keyboard-title");

        builder.OpenElement(33, "h2");
        builder.AddAttribute(34, "id", "keyboard-title");
        builder.AddContent(35, UiText.T("Mit der Tastatur arbeiten"));
        builder.CloseElement();

        // Entries appear in the dl in call order; each AddShortcut adds one div inside it.
        builder.OpenElement(36, "dl");
        builder.AddAttribute(37, "class", "keyboard-reference");

        AddShortcut(builder, AltRange("1", "4"),
            UiText.T("Aktives Match, HUDs, Observer oder CS2 starten öffnen."));
        AddShortcut(builder, AltRange("5", "9"),
            UiText.T("Matches, Teams & Spieler, Maps, Mappools oder Wettbewerbe öffnen."));
        AddShortcut(builder, Markup("<kbd>Alt</kbd> + <kbd>0</kbd> / <kbd>I</kbd> / <kbd>K</kbd> / <kbd>U</kbd>"),
            UiText.T("Verbindungen, Matchimport, Konto & Workspaces oder Über dorviDex öffnen."));
        AddShortcut(builder, Markup("<kbd>Alt</kbd> + <kbd>Q</kbd>"),
            UiText.T("Kameraquellen einrichten"));
        AddShortcut(builder, Ctrl("K"),
            UiText.T("Matchsuche öffnen, außerhalb von Eingabefeldern."));
        AddShortcut(builder, Ctrl("F"),
            UiText.T("Suche in der sichtbaren Liste fokussieren. Eingaben bleiben unberührt."));
        AddShortcut(builder, Ctrl("N"),
            UiText.T("In der Bibliotheksübersicht ein Match, Team, eine Map, einen Mappool oder Wettbewerb anlegen, sofern du Schreibrechte hast."));
        AddShortcut(builder, Markup("<kbd>F1</kbd>"),
            UiText.T("Diese Übersicht der Tastenkürzel öffnen. Seitenwechsel und Listenaktionen gelten im dorviDex-Hauptfenster außerhalb von Eingabefeldern."));
        AddShortcut(builder, Ctrl("S"),
            UiText.T("Im Editorfenster speichern. Konflikte und fehlende Pflichtangaben müssen weiterhin behoben werden."));
        // Markup and text are mixed so the modifier label goes through UiText.T while the Tab
        // labels stay fixed markup.
        AddShortcut(builder, keys =>
            {
                keys.AddMarkupContent(0, "<kbd>Tab</kbd> / ");
                keys.OpenElement(1, "kbd");
                keys.AddContent(2, UiText.T("Umschalt"));
                keys.CloseElement();
                keys.AddMarkupContent(3, " + <kbd>Tab</kbd>");
            },
            UiText.T("Zur nächsten oder vorherigen Bedienung wechseln."));
        AddShortcut(builder, keys =>
            {
                // The label and the following space are added as separate text frames ahead of the
                // two kbd elements.
                keys.AddContent(0, UiText.T("Pfeiltasten ·"));
                keys.AddContent(1, " ");
                keys.OpenElement(2, "kbd");
                keys.AddContent(3, UiText.T("Pos1"));
                keys.CloseElement();
                keys.AddMarkupContent(4, " · ");
                keys.OpenElement(5, "kbd");
                keys.AddContent(6, UiText.T("Ende"));
                keys.CloseElement();
            },
            UiText.T("Zwischen Reitern wechseln. In senkrechten Abschnittslisten Pfeil nach oben oder unten verwenden."));
        AddShortcut(builder, Markup("<kbd>Esc</kbd>"),
            UiText.T("Einen aufgeklappten Bereich schließen, wenn sich der Fokus darin befindet."));

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers 50–54 repeat on every call because each call runs the same source
    /// positions.
    /// </summary>
    private static void AddShortcut(RenderTreeBuilder builder, RenderFragment keys, string description)
    {
        builder.OpenElement(50, "div");
        builder.OpenElement(51, "dt");
        // The keys fragment renders with its own numbering, which starts again at 0 inside each
        // fragment.
        builder.AddContent(52, keys);
        builder.CloseElement();
        builder.OpenElement(53, "dd");
        builder.AddContent(54, description);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a literal so it is emitted as markup without encoding.
    /// </summary>
    private static RenderFragment Markup(string markup) => keys => keys.AddMarkupContent(0, markup);

    /// <summary>
    /// Example: AltRange("5", "9") emits Alt + 5 as markup, then the UiText.T("bis") text, a space,
    /// then a kbd for 9. The values of first and last are concatenated straight into markup.
    /// </summary>
    private static RenderFragment AltRange(string first, string last) => keys =>
    {
        keys.AddMarkupContent(0, "<kbd>Alt</kbd> + <kbd>" + first + "</kbd> ");
        keys.AddContent(1, UiText.T("bis"));
        keys.AddContent(2, " ");
        keys.AddMarkupContent(3, "<kbd>" + last + "</kbd>");
    };

    /// <summary>
    /// Example: Ctrl("S") emits a kbd element holding the UiText.T("Strg") text, then " + ", then S
    /// in kbd markup.
    /// </summary>
    private static RenderFragment Ctrl(string key) => keys =>
    {
        keys.OpenElement(0, "kbd");
        keys.AddContent(1, UiText.T("Strg"));
        keys.CloseElement();
        keys.AddContent(2, " + ");
        keys.AddMarkupContent(3, "<kbd>" + key + "</kbd>");
    };
}
