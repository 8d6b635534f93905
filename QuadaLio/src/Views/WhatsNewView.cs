/*
 * Turns a markdown string into a StackPanel of controls in one pass over its lines.
 * CreateMarkdownStackPanel sorts each line into a fence, a code line, a blank line, a heading, a
 * list item or paragraph text. Consecutive code lines and paragraph lines are buffered.
 * FlushParagraph writes the pending paragraph before any block element is added, so blocks keep
 * the order of the input. CreateText turns each piece of text into runs, switching bold and
 * monospace at the inline markers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace QuadaLio.Views;

/// <summary>
/// Renders release-note style markdown as plain controls: "#" headings, "-"/"*" and "1." list
/// items, "```" code blocks, blank-line separated paragraphs, and **bold** and `code` inside lines.
/// </summary>
public static class WhatsNewView
{
    public static StackPanel CreateMarkdownStackPanel(string markdown)
    {
        var panel = new StackPanel { Spacing = 8 };
        var paragraph = new List<string>();
        var code = new List<string>();
        var inCode = false;

        // Null becomes an empty string, which gives one blank line and so an empty panel. CRLF is
        // normalised because code lines keep rawLine untrimmed, so a trailing \r would otherwise
        // end up inside code blocks.
        foreach (var rawLine in (markdown ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.TrimEnd();
            // A fence may be indented, and any text after the backticks, such as a language name,
            // is dropped.
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (inCode)
                {
                    panel.Children.Add(CreateCodeBlock(string.Join('\n', code)));
                    code.Clear();
                }
                else
                {
                    // An opening fence first writes the pending paragraph, so that text appears
                    // above the code block.
                    FlushParagraph(panel, paragraph);
                }

                inCode = !inCode;
                continue;
            }

            if (inCode)
            {
                // Inside a fence the untrimmed line is kept, indentation and blank lines included.
                code.Add(rawLine);
                continue;
            }

            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                FlushParagraph(panel, paragraph);
                continue;
            }

            var level = 0;
            // Counts at most six leading '#'. "### Notes" gives level 3. "#tag", with no space,
            // and a run of seven '#' both fail the space test below and stay paragraph text.
            while (level < trimmed.Length && level < 6 && trimmed[level] == '#')
            {
                level++;
            }

            if (level > 0 && level < trimmed.Length && trimmed[level] == ' ')
            {
                FlushParagraph(panel, paragraph);
                var heading = CreateText(trimmed[(level + 1)..].Trim());
                heading.FontWeight = FontWeight.SemiBold;
                // Level 1 gives 20, level 2 gives 17, and levels 3 to 6 give 15.
                heading.FontSize = level switch { 1 => 20, 2 => 17, _ => 15 };
                panel.Children.Add(heading);
                continue;
            }

            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                FlushParagraph(panel, paragraph);
                // "- item" and "* item" both get a bullet. A lone "-" has no space after trimming
                // and stays paragraph text.
                panel.Children.Add(CreateListItem("•", trimmed[2..].Trim()));
                continue;
            }

            var dot = trimmed.IndexOf(". ", StringComparison.Ordinal);
            // Only one to three digits may come before ". ". "12. Fix" gives the marker "12." and
            // the text "Fix". "1000. x" and "v1. x" stay paragraph text.
            if (dot > 0 && dot <= 3 && trimmed[..dot].All(char.IsDigit))
            {
                FlushParagraph(panel, paragraph);
                panel.Children.Add(CreateListItem(trimmed[..(dot + 1)], trimmed[(dot + 2)..].Trim()));
                continue;
            }

            paragraph.Add(trimmed);
        }

        // An unclosed fence at the end still outputs the lines it collected; an empty one is
        // dropped.
        if (inCode && code.Count > 0)
        {
            panel.Children.Add(CreateCodeBlock(string.Join('\n', code)));
        }

        FlushParagraph(panel, paragraph);
        return panel;
    }

    private static void FlushParagraph(StackPanel panel, List<string> lines)
    {
        if (lines.Count == 0)
        {
            return;
        }

        // Lines are joined with spaces, so single line breaks inside a paragraph reflow as in
        // markdown.
        panel.Children.Add(CreateText(string.Join(' ', lines)));
        lines.Clear();
    }

    private static Control CreateListItem(string marker, string text)
    {
        // The Auto marker column keeps wrapped body lines aligned after the marker.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var markerBlock = new TextBlock { Text = marker, Margin = new Thickness(4, 0, 8, 0) };
        var body = CreateText(text);
        Grid.SetColumn(body, 1);
        grid.Children.Add(markerBlock);
        grid.Children.Add(body);
        return grid;
    }

    private static Control CreateCodeBlock(string text) => new Border
    {
        Background = new SolidColorBrush(Color.FromArgb(0x14, 0x80, 0x80, 0x80)),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(10, 8),
        Child = new SelectableTextBlock
        {
            Text = text,
            FontFamily = new FontFamily("monospace"),
            TextWrapping = TextWrapping.Wrap
        }
    };

    /// <summary>
    /// Builds one wrapped text block; "**" toggles bold and "`" toggles code spans.
    /// </summary>
    private static SelectableTextBlock CreateText(string text)
    {
        var block = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = double.NaN };
        // A new block may have no inline collection yet, so one is created if needed.
        var inlines = block.Inlines ??= new InlineCollection();
        var bold = false;
        var codeSpan = false;
        var current = new System.Text.StringBuilder();

        void Flush()
        {
            if (current.Length == 0)
            {
                return;
            }

            // A run takes the bold and code state at flush time. That is why each marker flushes
            // the text before it ahead of toggling the state.
            var run = new Run(current.ToString());
            if (bold)
            {
                run.FontWeight = FontWeight.SemiBold;
            }

            if (codeSpan)
            {
                run.FontFamily = new FontFamily("monospace");
            }

            inlines.Add(run);
            current.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            // "**" is ignored inside a code span, so `a**b` stays literal, and a single '*' is
            // kept as text. Backticks toggle anywhere. An unmatched marker leaves its formatting
            // on to the end of the text, and markers never appear in the output.
            if (!codeSpan && i + 1 < text.Length && text[i] == '*' && text[i + 1] == '*')
            {
                Flush();
                bold = !bold;
                i++;
                continue;
            }

            if (text[i] == '`')
            {
                Flush();
                codeSpan = !codeSpan;
                continue;
            }

            current.Append(text[i]);
        }

        Flush();
        return block;
    }
}
