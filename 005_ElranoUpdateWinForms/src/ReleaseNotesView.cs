/*
 * Renders a small subset of Markdown as formatted text in a RichTextBox, handling one line at a
 * time. Headings become bold plain text. Bullets and numbered items get a standard marker and a
 * hanging indent. Every other line is copied as it is.
 */
using System.Text.RegularExpressions;

namespace Elrano.Update.WinForms;

internal static class ReleaseNotesView
{
    internal static void Render(RichTextBox view, string markdown)
    {
        view.Clear();
        using var heading = new Font(view.Font, view.Font.Style | FontStyle.Bold);
        // The trailing part drops closing hashes and spaces, so "## Fixes ##" renders as "Fixes".
        var headingPattern = new Regex("^ {0,3}#{1,6}\\s+(.+?)\\s*#*\\s*$");
        var bulletPattern = new Regex("^(\\s*)[-+*]\\s+(.+)$");
        var orderedPattern = new Regex("^(\\s*)([0-9]+)[.)]\\s+(.+)$");
        // Line endings are unified first so that "\r\n" input does not leave a stray "\r" at the
        // end of each line.
        foreach (var line in markdown.ReplaceLineEndings("\n").Split('\n'))
        {
            var headingMatch = headingPattern.Match(line);
            var bulletMatch = bulletPattern.Match(line);
            var orderedMatch = orderedPattern.Match(line);
            var start = view.TextLength;
            view.Select(start, 0);
            view.SelectionFont = headingMatch.Success ? heading : view.Font;
            // A heading takes precedence over a bullet, and a bullet over a numbered item.
            // Numbered items are rewritten with a dot, so "2) Faster start" becomes "2. Faster
            // start". Each line, including the last, gets its own "\n".
            view.SelectedText = headingMatch.Success ? $"{headingMatch.Groups[1].Value}\n"
                : bulletMatch.Success ? $"\u2022 {bulletMatch.Groups[2].Value}\n"
                : orderedMatch.Success
                    ? $"{orderedMatch.Groups[2].Value}. {orderedMatch.Groups[3].Value}\n"
                    : $"{line}\n";
            // The caret is moved back into the paragraph that was just inserted, because indent
            // settings apply to the paragraph containing the selection.
            view.Select(start, 0);
            view.SelectionIndent = bulletMatch.Success || orderedMatch.Success ? 14 : 0;
            view.SelectionHangingIndent = bulletMatch.Success || orderedMatch.Success ? 10 : 0;
        }
        view.Select(0, 0);
        view.ScrollToCaret();
    }
}
