using System.Text.RegularExpressions;

namespace MarkdownReader;

/// <summary>Locates task-list markers in Markdown source so the rendered view can offer to toggle them.</summary>
internal static class TaskMarker
{
    /// <summary>
    /// Group 1 is the marked character. The lookahead requires a space or tab after "]", so "- [x]"
    /// at line end is not a task.
    /// </summary>
    private static readonly Regex Pattern = new(@"^(?:[ \t]*>)*[ \t]*(?:[-*+]|[0-9]{1,9}[.)])[ \t]+\[([ xX])\](?=[ \t])",
        RegexOptions.CultureInvariant);

    /// <remarks>Fenced code blocks — opened by three backticks or tildes, closed by a fence of the same
    /// character — are skipped: a marker shown inside a code block cannot be a list item, so counting it
    /// would offset every later real one.</remarks>
    /// <returns>The index of the marker's marked character — the one between the brackets — or -1.</returns>
    public static int Find(string text, int start, int end, int index)
    {
        // start and end are 1-based line numbers, both inclusive; index is zero-based among the
        // markers in that range.
        if (start < 1 || end < start || index < 0) return -1;
        var line = 1;
        var pos = 0; // character offset of the current line's first character in text
        var count = 0;
        string fence = null;
        // The <= lets the empty line after a trailing newline be visited.
        while (pos <= text.Length && line <= end)
        {
            // Locate the current line's end.
            var lineEnd = pos;
            while (lineEnd < text.Length && text[lineEnd] is not ('\n' or '\r')) lineEnd++;
            var raw = text[pos..lineEnd];
            // '>' is trimmed too, so fences inside block quotes are recognised.
            var content = raw.TrimStart(' ', '\t', '>');
            if (fence is not null)
            {
                if (content.StartsWith(fence, StringComparison.Ordinal)) fence = null;
            }
            else if (content.StartsWith("```", StringComparison.Ordinal) || content.StartsWith("~~~", StringComparison.Ordinal))
            {
                // Fences that open before start are not tracked. A ~~~ fence is closed only by a
                // line starting with ~~~, never by ```.
                if (line >= start) fence = content[..3];
            }
            else if (line >= start && Pattern.Match(raw) is { Success: true } m)
            {
                // Group 1's index is relative to raw, so adding pos gives an offset into the whole
                // text.
                if (count == index) return pos + m.Groups[1].Index;
                count++;
            }
            if (lineEnd >= text.Length) break;
            // CRLF, LF, then bare CR.
            pos = lineEnd + (text[lineEnd] == '\r' && lineEnd + 1 < text.Length && text[lineEnd + 1] == '\n' ? 2 : 1);
            line++;
        }
        return -1;
    }
}
