/*
 * Turns Markdown into HTML for display. A shared pipeline parses the text with raw HTML disabled
 * and with pipe tables and strikethrough enabled. Render pushes every heading down two levels and
 * sends link output through two renderers that emit an anchor only for absolute http or https
 * URLs. IsSafeLink holds that rule, and both renderers call it. PlainText strips the same syntax
 * down to trimmed text.
 */
using Markdig;
using Markdig.Extensions.EmphasisExtras;
using Markdig.Extensions.Tables;
using Markdig.Helpers;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Renderers.Html.Inlines;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace DORVIDEX.Localization;

public static class HudMarkdown
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .DisableHtml()
        .UsePipeTables()
        .UseEmphasisExtras(EmphasisExtraOptions.Strikethrough)
        .Build();

    public static Markdig.Syntax.MarkdownDocument Parse(string markdown)
        => Markdown.Parse(markdown, Pipeline);

    public static string Render(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var document = Parse(value);
        // Shifting by two keeps content headings below the page's own: "#" becomes h3, and "####"
        // or deeper all become h6.
        foreach (var heading in document.Descendants<Markdig.Syntax.HeadingBlock>())
            heading.Level = Math.Min(6, heading.Level + 2);

        using var writer = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
        var renderer = new HtmlRenderer(writer);
        // Setup must run before the removals because it installs the pipeline's renderers,
        // including the default link ones. Removing those defaults leaves the safe renderers as
        // the only ones for links and autolinks.
        Pipeline.Setup(renderer);
        renderer.ObjectRenderers.RemoveAll(item => item is LinkInlineRenderer);
        renderer.ObjectRenderers.RemoveAll(item => item is AutolinkInlineRenderer);
        renderer.ObjectRenderers.Add(new SafeLinkRenderer());
        renderer.ObjectRenderers.Add(new SafeAutolinkRenderer());
        renderer.Render(document);
        return writer.ToString();
    }

    public static string PlainText(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : Markdown.ToPlainText(value, Pipeline).Trim();

    public static bool IsSafeLink(string? value)
        => !string.IsNullOrWhiteSpace(value)
            && !value.Any(c => char.IsControl(c) || c == '\\')
            && Uri.TryCreate(value, UriKind.Absolute, out var link)
            && link.Scheme is "https" or "http"
            && !string.IsNullOrEmpty(link.Host)
            && string.IsNullOrEmpty(link.UserInfo);

    private sealed class SafeLinkRenderer : HtmlObjectRenderer<LinkInline>
    {
        /// <summary>
        /// Images and unsafe links lose their anchor but keep their child inlines, so the link text
        /// or alt text still shows.
        /// </summary>
        protected override void Write(HtmlRenderer renderer, LinkInline link)
        {
            var url = link.GetDynamicUrl is null ? link.Url : link.GetDynamicUrl();
            var safe = !link.IsImage && IsSafeLink(url);
            if (safe)
                renderer.Write("<a href=\"").WriteEscapeUrl(url).Write("\" rel=\"nofollow noopener noreferrer\">");
            renderer.WriteChildren(link);
            if (safe)
                renderer.Write("</a>");
        }
    }

    private sealed class SafeAutolinkRenderer : HtmlObjectRenderer<AutolinkInline>
    {
        /// <summary>
        /// Email autolinks and unsafe URLs appear only as escaped plain text.
        /// </summary>
        protected override void Write(HtmlRenderer renderer, AutolinkInline link)
        {
            var safe = !link.IsEmail && IsSafeLink(link.Url);
            if (safe)
                renderer.Write("<a href=\"").WriteEscapeUrl(link.Url).Write("\" rel=\"nofollow noopener noreferrer\">");
            renderer.WriteEscape(link.Url);
            if (safe)
                renderer.Write("</a>");
        }
    }
}
