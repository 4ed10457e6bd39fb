/*
 * Turns a chat message's Markdown into WPF elements with the theme brushes the caller hands in:
 * headings, paragraphs with bold, italic, inline code and links, fenced code, lists, quotes, rules
 * and tables. With EnableFilePathHighlight, text that looks like a file path is drawn in the accent
 * colour.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Markdig;
using MdTableRow = Markdig.Extensions.Tables.TableRow;
using MdTableCell = Markdig.Extensions.Tables.TableCell;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace TortaRio.Services;

public static class MarkdownRenderer
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().UseEmphasisExtras().Build();
    private static readonly Regex FilePath = new(@"(?:[A-Za-z]:\\|\.{0,2}/)?(?:[\w.-]+[\\/])+[\w.-]+\.\w{1,8}", RegexOptions.Compiled);
    private static readonly FontFamily Mono = new("Consolas");

    /// <summary>Draws text that looks like a file path in the accent colour.</summary>
    public static bool EnableFilePathHighlight { get; set; }

    public static StackPanel Render(string markdown, Brush primary, Brush secondary, Brush accent, Brush hint)
    {
        var panel = new StackPanel();
        var doc = Markdown.Parse(markdown ?? "", Pipeline);
        foreach (var block in doc)
            panel.Children.Add(RenderBlock(block, primary, secondary, accent, hint));
        return panel;
    }

    private static UIElement RenderBlock(Markdig.Syntax.Block block, Brush primary, Brush secondary, Brush accent, Brush hint)
    {
        switch (block)
        {
            case HeadingBlock h:
                return Text(h.Inline, primary, accent, hint, fontSize: h.Level switch { 1 => 20, 2 => 17, 3 => 15, _ => 14 },
                    bold: true, margin: new Thickness(0, 8, 0, 4));
            case ParagraphBlock p:
                return Text(p.Inline, primary, accent, hint, margin: new Thickness(0, 2, 0, 6));
            case CodeBlock code:
                return new Border
                {
                    Background = hint,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 4, 0, 8),
                    Child = new TextBox
                    {
                        Text = code.Lines.ToString().TrimEnd(),
                        FontFamily = Mono,
                        Foreground = primary,
                        Background = Brushes.Transparent,
                        BorderThickness = new Thickness(0),
                        IsReadOnly = true,
                        TextWrapping = TextWrapping.Wrap,
                    },
                };
            case ListBlock list:
            {
                var items = new StackPanel { Margin = new Thickness(12, 0, 0, 6) };
                int n = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                foreach (var item in list.OfType<ListItemBlock>())
                {
                    var row = new DockPanel();
                    var bullet = new TextBlock { Text = list.IsOrdered ? $"{n++}." : "•", Foreground = secondary, Margin = new Thickness(0, 2, 6, 0) };
                    DockPanel.SetDock(bullet, Dock.Left);
                    row.Children.Add(bullet);
                    var body = new StackPanel();
                    foreach (var child in item) body.Children.Add(RenderBlock(child, primary, secondary, accent, hint));
                    row.Children.Add(body);
                    items.Children.Add(row);
                }
                return items;
            }
            case QuoteBlock quote:
            {
                var body = new StackPanel();
                foreach (var child in quote) body.Children.Add(RenderBlock(child, secondary, secondary, accent, hint));
                return new Border { BorderBrush = accent, BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(10, 0, 0, 0), Margin = new Thickness(0, 2, 0, 6), Child = body };
            }
            case ThematicBreakBlock:
                return new Border { Height = 1, Background = secondary, Opacity = 0.4, Margin = new Thickness(0, 8, 0, 8) };
            case Markdig.Extensions.Tables.Table table:
            {
                var grid = new Grid { Margin = new Thickness(0, 4, 0, 8) };
                int cols = table.OfType<MdTableRow>().Select(r => r.Count).DefaultIfEmpty(0).Max();
                for (int c = 0; c < cols; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                int rowIndex = 0;
                foreach (var row in table.OfType<MdTableRow>())
                {
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    int c = 0;
                    foreach (var cell in row.OfType<MdTableCell>())
                    {
                        var inline = cell.OfType<ParagraphBlock>().FirstOrDefault()?.Inline;
                        var tb = Text(inline, primary, accent, hint, bold: row.IsHeader, margin: new Thickness(0, 2, 16, 2));
                        Grid.SetRow(tb, rowIndex);
                        Grid.SetColumn(tb, c++);
                        grid.Children.Add(tb);
                    }
                    rowIndex++;
                }
                return grid;
            }
            case ContainerBlock container:
            {
                var body = new StackPanel();
                foreach (var child in container) body.Children.Add(RenderBlock(child, primary, secondary, accent, hint));
                return body;
            }
            case LeafBlock leaf:
                return new TextBlock { Text = leaf.Lines.ToString(), Foreground = primary, TextWrapping = TextWrapping.Wrap };
            default:
                return new TextBlock();
        }
    }

    private static TextBlock Text(ContainerInline? inline, Brush primary, Brush accent, Brush hint,
        double fontSize = 13.5, bool bold = false, Thickness margin = default)
    {
        var tb = new TextBlock { Foreground = primary, FontSize = fontSize, TextWrapping = TextWrapping.Wrap, Margin = margin };
        if (bold) tb.FontWeight = FontWeights.SemiBold;
        if (inline != null) AddInlines(tb.Inlines, inline, accent, hint);
        return tb;
    }

    private static void AddInlines(InlineCollection target, ContainerInline container, Brush accent, Brush hint)
    {
        foreach (var inline in container)
        {
            switch (inline)
            {
                case LiteralInline lit:
                    AddLiteral(target, lit.Content.ToString(), accent);
                    break;
                case CodeInline code:
                    target.Add(new Run(code.Content) { FontFamily = Mono, Background = hint });
                    break;
                case LineBreakInline:
                    target.Add(new LineBreak());
                    break;
                case EmphasisInline em:
                {
                    Span span = em.DelimiterChar == '~' ? new Span { TextDecorations = TextDecorations.Strikethrough }
                        : em.DelimiterCount >= 2 ? new Bold() : new Italic();
                    AddInlines(span.Inlines, em, accent, hint);
                    target.Add(span);
                    break;
                }
                case LinkInline link:
                {
                    var span = new Span { Foreground = accent, TextDecorations = TextDecorations.Underline, ToolTip = link.Url };
                    AddInlines(span.Inlines, link, accent, hint);
                    if (span.Inlines.Count == 0) span.Inlines.Add(new Run(link.Url));
                    target.Add(span);
                    break;
                }
                case ContainerInline inner:
                    AddInlines(target, inner, accent, hint);
                    break;
                default:
                    target.Add(new Run(inline.ToString()));
                    break;
            }
        }
    }

    private static void AddLiteral(InlineCollection target, string text, Brush accent)
    {
        if (!EnableFilePathHighlight) { target.Add(new Run(text)); return; }
        int at = 0;
        foreach (Match m in FilePath.Matches(text))
        {
            if (m.Index > at) target.Add(new Run(text[at..m.Index]));
            target.Add(new Run(m.Value) { Foreground = accent });
            at = m.Index + m.Length;
        }
        if (at < text.Length) target.Add(new Run(text[at..]));
    }
}
