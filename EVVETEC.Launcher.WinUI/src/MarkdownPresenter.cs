/*
 * Renders a small Markdown subset into a StackPanel, replacing its contents with one TextBlock per
 * input line. Leading '#' makes a heading, "- " or "* " becomes a bullet, and **text** spans
 * become bold runs found by a generated regex.
 */
namespace EVVETEC.Launcher.WinUI;

using System.Text.RegularExpressions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;

internal static partial class MarkdownPresenter
{
    public static void Render(StackPanel panel, string markdown, int? maxLines = 300, bool preserveLineBreaks = false)
    {
        panel.Children.Clear();
        var normalized = preserveLineBreaks ? markdown.Replace("\r\n", "\n").Replace('\r', '\n') : markdown;
        // A null maxLines renders every line; otherwise only the first maxLines are shown.
        var lines = maxLines is null ? normalized.Split('\n') : normalized.Split('\n').Take(maxLines.Value);
        foreach (var rawLine in lines)
        {
            // Without preserveLineBreaks a stray '\r' from "\r\n" is removed by Trim.
            var line = preserveLineBreaks ? rawLine.TrimEnd() : rawLine.Trim();
            if (line.Length == 0)
            {
                // Blank lines become 8-pixel spacers only when line breaks are preserved;
                // otherwise they are dropped.
                if (preserveLineBreaks) panel.Children.Add(new TextBlock { Text = "", Height = 8, IsHitTestVisible = false });
                continue;
            }
            var heading = line.StartsWith('#');
            // All leading '#' and spaces go, so "## Title" and "# Title" both become the same
            // 18-point "Title".
            if (heading) line = line.TrimStart('#', ' ');
            if (line.StartsWith("- ") || line.StartsWith("* ")) line = "•  " + line[2..];
            var block = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
                FontSize = heading ? 18 : 13,
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = heading ? new(0, 8, 0, 3) : new(0),
                LineHeight = 22
            };
            var position = 0;
            // Example: "a **b** c" yields Run "a ", Bold "b", Run " c"; an unmatched "**" stays as
            // literal text.
            foreach (Match match in Bold().Matches(line))
            {
                block.Inlines.Add(new Run { Text = line[position..match.Index] });
                var strong = new Bold();
                strong.Inlines.Add(new Run { Text = match.Groups[1].Value });
                block.Inlines.Add(strong);
                position = match.Index + match.Length;
            }
            block.Inlines.Add(new Run { Text = line[position..] });
            panel.Children.Add(block);
        }
    }

    /// <summary>
    /// Lazy and needing at least one character, so "**x** and **y**" gives two bold spans and
    /// "****" none.
    /// </summary>
    [GeneratedRegex(@"\*\*(.+?)\*\*", RegexOptions.CultureInvariant)]
    private static partial Regex Bold();
}
