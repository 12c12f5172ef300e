/*
 * Turns a Markdown string into native WinUI controls. HudMarkdown parses the text into a Markdig
 * syntax tree, Blocks walks the block nodes into a StackPanel, and Append converts each
 * paragraph's inline nodes into runs, spans and hyperlinks. List items, table cells, quotes and
 * other containers recurse back into Blocks, so nesting of any depth becomes nested panels. Block
 * and inline types that match no branch produce no output.
 */
using Markdig.Syntax;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

internal static class NativeReleaseNotes
{
    public static StackPanel Render(string markdown) => Blocks(HudMarkdown.Parse(markdown));

    private static StackPanel Blocks(ContainerBlock blocks)
    {
        var panel = new StackPanel { Spacing = 8 };
        // Branch order matters here. Lists and tables are also container blocks, and code blocks
        // are leaf blocks, so the specific checks must come before the general ones or those
        // blocks would be rendered as plain content.
        foreach (var block in blocks)
        {
            if (block is ListBlock list)
            {
                // A list that starts at "3" with delimiter '.' gets the markers 3., 4., 5.; a
                // missing or non-numeric start counts from 1.
                var number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    // Each item is a two-column row. The marker takes its natural width and the
                    // content fills the rest, so wrapped lines stay aligned to the right of the
                    // marker.
                    var row = new Grid { ColumnSpacing = 8 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.Children.Add(new TextBlock { Text = list.IsOrdered ? $"{number++}{list.OrderedDelimiter}" : "•" });
                    var content = Blocks(item);
                    Grid.SetColumn(content, 1);
                    row.Children.Add(content);
                    panel.Children.Add(row);
                }
            }
            else if (block is Markdig.Extensions.Tables.Table table)
            {
                var grid = new Grid { ColumnSpacing = 12, RowSpacing = 4 };
                foreach (var tableRow in table.OfType<Markdig.Extensions.Tables.TableRow>())
                {
                    // The index is taken before the row is added, so the first row gets 0.
                    var rowIndex = grid.RowDefinitions.Count;
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var column = 0;
                    foreach (var cell in tableRow.OfType<Markdig.Extensions.Tables.TableCell>())
                    {
                        // A column is added whenever a row reaches one cell more than any earlier
                        // row. For example, rows of 2 and then 3 cells end up with three equal
                        // star-width columns.
                        if (grid.ColumnDefinitions.Count == column) grid.ColumnDefinitions.Add(new ColumnDefinition());
                        var cellPanel = Blocks(cell);
                        Grid.SetRow(cellPanel, rowIndex);
                        Grid.SetColumn(cellPanel, column++);
                        grid.Children.Add(cellPanel);
                    }
                }
                panel.Children.Add(grid);
            }
            else if (block is ContainerBlock container)
            {
                var content = Blocks(container);
                // Quotes get a 16-unit left indent; other containers are added without one.
                if (block is QuoteBlock) content.Margin = new Thickness(16, 0, 0, 0);
                panel.Children.Add(content);
            }
            else if (block is ThematicBreakBlock)
            {
                // A separator line renders the thematic break.
                panel.Children.Add(new MenuFlyoutSeparator());
            }
            else if (block is CodeBlock code)
            {
                // Code blocks keep their line breaks and use a monospaced font, with selectable
                // wrapping text.
                panel.Children.Add(new TextBlock
                {
                    Text = code.Lines.ToString(),
                    FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
                    IsTextSelectionEnabled = true,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                });
            }
            else if (block is LeafBlock { Inline: { } inline })
            {
                // Leaf blocks without an inline container, other than code blocks, add nothing.
                var text = new TextBlock { IsTextSelectionEnabled = true, TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap };
                if (block is HeadingBlock heading)
                {
                    // Heading levels 1 and 2 get size 20 and deeper levels get 16, both semibold.
                    text.FontSize = heading.Level <= 2 ? 20 : 16;
                    text.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
                }
                Append(inline, text.Inlines);
                panel.Children.Add(text);
            }
        }
        return panel;
    }

    private static void Append(Markdig.Syntax.Inlines.ContainerInline input, InlineCollection output)
    {
        foreach (var node in input)
        {
            switch (node)
            {
                // Each literal becomes a plain run with no formatting of its own; the enclosing
                // span supplies any bold or italic.
                case Markdig.Syntax.Inlines.LiteralInline literal: output.Add(new Run { Text = literal.Content.ToString() }); break;
                case Markdig.Syntax.Inlines.HtmlEntityInline entity: output.Add(new Run { Text = entity.Transcoded.ToString() }); break;
                // A hard break starts a new line, while a soft break inside a paragraph becomes a
                // single space.
                case Markdig.Syntax.Inlines.LineBreakInline lineBreak: output.Add(lineBreak.IsHard ? new LineBreak() : new Run { Text = " " }); break;
                case Markdig.Syntax.Inlines.CodeInline code: output.Add(new Run { Text = code.Content, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas") }); break;
                case Markdig.Syntax.Inlines.EmphasisInline emphasis:
                    // Tilde delimiters give strikethrough whatever their count. Otherwise exactly
                    // two delimiters give bold and any other count gives italic, so *a* is italic
                    // and **a** is bold.
                    Span span = emphasis.DelimiterChar == '~' ? new Span { TextDecorations = Windows.UI.Text.TextDecorations.Strikethrough }
                        : emphasis.DelimiterCount == 2 ? new Bold() : new Italic();
                    Append(emphasis, span.Inlines);
                    output.Add(span);
                    break;
                // Only non-image links that IsSafeLink accepts become hyperlinks. Images and
                // rejected links fall through to the ContainerInline case below, which keeps their
                // child text without a link.
                case Markdig.Syntax.Inlines.LinkInline link when !link.IsImage && HudMarkdown.IsSafeLink(link.Url):
                    var hyperlink = new Hyperlink { NavigateUri = new Uri(link.Url!) };
                    Append(link, hyperlink.Inlines);
                    output.Add(hyperlink);
                    break;
                case Markdig.Syntax.Inlines.AutolinkInline autolink:
                    // The URL text is always shown; it is clickable only when the safety check
                    // passes.
                    var text = new Run { Text = autolink.Url };
                    if (HudMarkdown.IsSafeLink(autolink.Url))
                    {
                        var anchor = new Hyperlink { NavigateUri = new Uri(autolink.Url) };
                        anchor.Inlines.Add(text);
                        output.Add(anchor);
                    }
                    else output.Add(text);
                    break;
                // This case must stay after the link and emphasis cases, because both are
                // container inlines too. It flattens the children of any other container into the
                // current collection.
                case Markdig.Syntax.Inlines.ContainerInline container: Append(container, output); break;
            }
        }
    }
}
