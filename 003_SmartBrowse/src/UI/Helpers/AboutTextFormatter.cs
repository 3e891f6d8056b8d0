using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows.Documents;
using System.Windows.Navigation;

namespace SmartBrowse.UI.Helpers;

/// <summary>
/// Converts plain-text responses into WPF inlines: normal runs with optional
/// web hyperlinks and explicit line breaks.
/// </summary>
public static class AboutTextFormatter
{
    /// <summary>
    /// Matches up to the next whitespace, so trailing punctuation such as a period or closing
    /// bracket becomes part of the link.
    /// </summary>
    private static readonly Regex UrlRegex = new(
        @"https?://[^\s]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Builds inlines from <paramref name="raw"/>. Empty input yields an empty list
    /// (caller should retain the existing placeholder).
    /// The <paramref name="onNavigate"/> handler is attached to each
    /// <see cref="Hyperlink"/> after creation.
    /// </summary>
    public static IReadOnlyList<Inline> BuildInlines(
        string raw,
        RequestNavigateEventHandler onNavigate)
    {
        var inlines = new List<Inline>();
        if (string.IsNullOrEmpty(raw))
            return inlines;

        // Normalize Windows CRLF to LF so the split below sees consistent
        // single-character breaks. Without this, a "\r\n" from the server
        // leaves a stray "\r" that renders as a box character in WPF.
        raw = raw.Replace("\r\n", "\n").Replace("\r", "\n");

        // A trailing newline yields a final empty element, which gives a closing LineBreak with
        // nothing after it.
        string[] lines = raw.Split('\n');
        for (int li = 0; li < lines.Length; li++)
        {
            AppendLine(inlines, lines[li], onNavigate);
            // Breaks go between lines only; "a\nb" yields Run, LineBreak, Run.
            if (li < lines.Length - 1)
                inlines.Add(new LineBreak());
        }

        return inlines;
    }

    private static void AppendLine(
        List<Inline> inlines,
        string line,
        RequestNavigateEventHandler onNavigate)
    {
        // Empty lines add no Run; the LineBreaks around them still produce the blank line.
        if (line.Length == 0)
            return;

        int pos = 0;
        foreach (Match match in UrlRegex.Matches(line))
        {
            if (match.Index > pos)
                inlines.Add(new Run(line.Substring(pos, match.Index - pos)));

            string urlText = match.Value;
            // A match that is not a valid absolute URI is kept as plain text so no characters are
            // lost.
            if (Uri.TryCreate(urlText, UriKind.Absolute, out var uri))
            {
                var hyperlink = new Hyperlink(new Run(urlText)) { NavigateUri = uri };
                if (onNavigate != null)
                    hyperlink.RequestNavigate += onNavigate;
                inlines.Add(hyperlink);
            }
            else
            {
                inlines.Add(new Run(urlText));
            }

            // Advances past the match so the text between and after links is emitted exactly once.
            pos = match.Index + match.Length;
        }

        if (pos < line.Length)
            inlines.Add(new Run(line.Substring(pos)));
    }
}
