using System.Text.RegularExpressions;

namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// Allows up to three spaces of indent and drops closing hashes. Group 2 is empty for a bare
    /// "#".
    /// </summary>
    private static readonly Regex AtxHeading = new(@"^ {0,3}(#{1,6})(?:[ \t]+(.*?))?(?:[ \t]+#+)?[ \t]*$");

    /// <summary>A setext underline: a run of = or - under a paragraph line.</summary>
    private static readonly Regex SetextUnderline = new(@"^ {0,3}(=+|-+)[ \t]*$");

    /// <summary>
    /// The headings of a markdown source as line indexes and texts, skipping front matter
    /// and fenced code blocks.
    /// </summary>
    public static List<(int Line, string Text)> SourceHeadings(string text)
    {
        string[] lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        var result = new List<(int, string)>();
        int i = 0;
        // Front matter counts only when the first line is "---" and a closing "---" or "..."
        // follows; otherwise the whole text is scanned.
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            int close = Array.FindIndex(lines, 1, l => l.Trim() == "---" || l.Trim() == "...");
            if (close > 0)
                i = close + 1; // front matter is not body
        }
        string? fence = null;
        for (; i < lines.Length; i++)
        {
            string line = lines[i];
            string trimmed = line.TrimStart();
            if (fence != null)
            {
                if (trimmed.StartsWith(fence))
                    fence = null;
                continue;
            }
            // Fence lines and everything inside a fence are skipped, including "#" lines.
            if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~"))
            {
                fence = trimmed[..3];
                continue;
            }
            Match m = AtxHeading.Match(line);
            if (m.Success)
            {
                result.Add((i, m.Groups[2].Value));
            }
            else if (i + 1 < lines.Length && !IsBlank(line) &&
                     !line.StartsWith("    ") && !line.StartsWith('\t') && SetextUnderline.IsMatch(lines[i + 1]) &&
                     // a list item, a quote or a table row above the underline is not a heading
                     !AnyList.IsMatch(line) && !Quote.IsMatch(line) && !line.Contains('|'))
            {
                result.Add((i, line.Trim()));
                i++; // the underline is not a heading line of its own
            }
        }
        return result;
    }
}
