/*
 * Turns release-notes Markdown into typed lines of styled spans. Format splits the text on
 * newlines, trims and decodes each line, classifies it by its leading marker, then passes the rest
 * to ParseSpans, which first reduces links with StripLinks and then scans for bold and code
 * toggles. If the input is blank, or no line keeps any text, the result is a single placeholder
 * paragraph.
 */
using System.Text;

namespace MonitorSwitcher.App.Services;

public sealed record FormattedNotes(IReadOnlyList<NotesLine> Lines, bool Truncated);

// Minimal Markdown subset for release notes: headings, bullets, inline **bold** and `code`,
// and links reduced to their text. Input longer than 8 KB is cut off and flagged as truncated.
public static class ReleaseNotesFormatter
{
    public static FormattedNotes Format(string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown))
        {
            return new FormattedNotes([new NotesLine(NotesLineKind.Paragraph, [new NotesSpan("No release notes.", false, false)])], false);
        }

        // The limit counts string characters, not bytes: a 9000-character input keeps its first
        // 8192 characters and reports Truncated.
        var truncated = markdown.Length > 8 * 1024;
        if (truncated)
        {
            markdown = markdown[..(8 * 1024)];
        }

        var lines = new List<NotesLine>();
        foreach (var raw in markdown.Split('\n'))
        {
            // Entities are decoded before the markers are read, so "&lt;" becomes plain text, but
            // an encoded "&#42;" stays literal.
            var text = DecodeEntities(raw.TrimEnd('\r').Trim());
            if (text.Length == 0)
            {
                continue;
            }

            var kind = NotesLineKind.Paragraph;
            if (text.StartsWith('#'))
            {
                kind = NotesLineKind.Heading;
                // Any run of '#' counts, with or without a following space, so "#Title" is a
                // heading; a line of only '#' ends up empty and is dropped below.
                text = text.TrimStart('#').Trim();
            }
            else if (text.StartsWith("- ", StringComparison.Ordinal) || text.StartsWith("* ", StringComparison.Ordinal))
            {
                // The marker must be followed by a space, so "-x" stays a paragraph.
                kind = NotesLineKind.Bullet;
                text = text[2..].Trim();
            }

            if (text.Length == 0)
            {
                continue;
            }

            lines.Add(new NotesLine(kind, ParseSpans(text)));
        }

        if (lines.Count == 0)
        {
            lines.Add(new NotesLine(NotesLineKind.Paragraph, [new NotesSpan("No release notes.", false, false)]));
        }

        return new FormattedNotes(lines, truncated);
    }

    private static IReadOnlyList<NotesSpan> ParseSpans(string line)
    {
        line = StripLinks(line);
        var spans = new List<NotesSpan>();
        var current = new StringBuilder();
        var bold = false;
        var code = false;

        void Flush()
        {
            if (current.Length > 0)
            {
                spans.Add(new NotesSpan(current.ToString(), bold, code));
                current.Clear();
            }
        }

        for (var i = 0; i < line.Length; i++)
        {
            // The code check means "**" inside backticks stays literal, and a single '*' is kept
            // as text. An unclosed marker leaves its style on until the end of the line. For
            // example, "a **b** `c`" gives "a " plain, "b" bold, " " plain and "c" as code.
            if (!code && i + 1 < line.Length && line[i] == '*' && line[i + 1] == '*')
            {
                Flush();
                bold = !bold;
                i++;
                continue;
            }

            if (line[i] == '`')
            {
                Flush();
                code = !code;
                continue;
            }

            current.Append(line[i]);
        }

        Flush();
        // A line made only of markers, such as "****", still gets one empty span.
        return spans.Count == 0 ? [new NotesSpan(string.Empty, false, false)] : spans;
    }

    private static string StripLinks(string line)
    {
        var result = new StringBuilder(line.Length);
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '[')
            {
                var close = line.IndexOf(']', i + 1);
                // '(' must come right after ']', so "[a] (b)" is kept as written; without a
                // closing ')' the bracket is also copied as text.
                if (close > 0 && close + 1 < line.Length && line[close + 1] == '(')
                {
                    var endParen = line.IndexOf(')', close + 2);
                    if (endParen > 0)
                    {
                        result.Append(line, i + 1, close - i - 1);
                        i = endParen;
                        continue;
                    }
                }
            }

            result.Append(line[i]);
        }

        return result.ToString();
    }

    /// <summary>
    /// "&amp;amp;" is replaced last, so "&amp;amp;lt;" becomes "&amp;lt;", not "&lt;".
    /// </summary>
    private static string DecodeEntities(string line)
        => line.Contains('&')
            ? line.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&")
            : line;
}
