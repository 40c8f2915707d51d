using System.Globalization;
using System.Text.RegularExpressions;

namespace MarkdownReader;

/// <summary>
/// The editing stack shared by the editor hosts — all of the markdown knowledge:
/// toggled inline formatting, heading levels, task/bullet/numbered/quote toggles,
/// auto-continuation of lists, link insertion, code blocks around the existing
/// selection, table creation and editing with automatic alignment rows, and automatic
/// table re-tidying once the caret leaves an edited table. Everything works on the
/// document text through String.IndexOf and Substring offsets; the host supplies the
/// text, the selection and the range replacement.
/// </summary>
internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// NewLine is written between every line the editor builds or rewrites, whatever break the
    /// source lines used.
    /// </summary>
    protected MarkdownEditingBase(string newLine) => NewLine = newLine;

    protected string NewLine { get; }

    /// <summary>The insertion point; a host may override it.</summary>
    protected virtual int Caret => SelectionStart;

    protected abstract string Text { get; }
    protected abstract int SelectionStart { get; }
    protected abstract int SelectionLength { get; }
    protected abstract void ReplaceRange(int start, int length, string text);
    protected abstract void Select(int start, int length);
    protected abstract void ScrollCaret();
    protected abstract void Beep();

    /// <summary>A blank line is empty or holds only whitespace.</summary>
    private static bool IsBlank(string s) => string.IsNullOrWhiteSpace(s);

    /// <summary>Width of a string in text elements, so an emoji counts as one column.</summary>
    private static int Width(string s) => new StringInfo(s).LengthInTextElements;

    /// <summary>
    /// The selection is set after the replacement, so selStart and selLength are offsets into the
    /// new text.
    /// </summary>
    private void Replace(int start, int length, string text, int selStart, int selLength)
    {
        ReplaceRange(start, length, text);
        Select(selStart, selLength);
        ScrollCaret();
    }

    public void InsertAtCaret(string text)
    {
        int pos = SelectionStart;
        Replace(pos, SelectionLength, text, pos + text.Length, 0);
    }

    /// <summary>
    /// Returns the line's bounds without its break, and a trailing '\r' is excluded too. For
    /// "ab\r\ncd", position 1 gives (0, 2) and position 5 gives (4, 6).
    /// </summary>
    private (int Start, int End) LineAt(int pos)
    {
        string text = Text;
        pos = Math.Clamp(pos, 0, text.Length);
        // Searching from pos - 1 puts a position just after '\n' on the following line.
        int start = pos > 0 ? text.LastIndexOf('\n', pos - 1) + 1 : 0;
        int nl = text.IndexOf('\n', start);
        int end = nl < 0 ? text.Length : nl;
        return (start, end > start && text[end - 1] == '\r' ? end - 1 : end);
    }

    private (int Start, int End) SelectedLines()
    {
        string text = Text;
        int selStart = SelectionStart;
        int selEnd = selStart + SelectionLength;
        // A selection ending exactly at a line start does not reach into that line.
        if (selEnd > selStart && text[selEnd - 1] == '\n')
        {
            selEnd--;
            if (selEnd > selStart && text[selEnd - 1] == '\r')
                selEnd--;
        }
        return (LineAt(selStart).Start, LineAt(selEnd).End);
    }

    /// <summary>
    /// Works on whole lines. '\r' is stripped on split and the lines are rejoined with NewLine, so
    /// mixed breaks in the region come out uniform.
    /// </summary>
    private void TransformLines(Func<List<string>, List<string>> f)
    {
        var (start, end) = SelectedLines();
        int selStart = SelectionStart;
        int selLength = SelectionLength;
        string region = Text[start..end];
        var lines = region.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        string result = string.Join(NewLine, f(lines));
        // A bare caret on one line keeps its distance from the line end. For "foo" with the caret
        // at 1 (2 from the end), the result "- foo" puts it at 3, still before "oo". Math.Max
        // stops it going before the line start when the line shrinks.
        if (selLength == 0 && !region.Contains('\n'))
        {
            int fromEnd = end - selStart;
            Replace(start, end - start, result,
                Math.Max(start, start + result.Length - fromEnd), 0);
        }
        else
        {
            Replace(start, end - start, result, start, result.Length);
        }
    }

    /// <summary>
    /// Three cases: markers just outside the selection are removed, markers inside it are stripped,
    /// and otherwise the selection is wrapped.
    /// </summary>
    public void ToggleInline(string marker, string placeholder)
    {
        string text = Text;
        int start = SelectionStart;
        int length = SelectionLength;
        int n = marker.Length;
        if (start >= n && start + length + n <= text.Length &&
            text.Substring(start - n, n) == marker && text.Substring(start + length, n) == marker)
        {
            Replace(start - n, length + 2 * n, text.Substring(start, length), start - n, length);
            return;
        }
        string selected = text.Substring(start, length);
        if (selected.Length >= 2 * n && selected.StartsWith(marker) && selected.EndsWith(marker))
        {
            string inner = selected[n..^n];
            Replace(start, length, inner, start, inner.Length);
            return;
        }
        // Surrounding whitespace stays outside the markers. With "**" and " bold ", the result is
        // " **bold** " with "bold" selected.
        string core = selected.Trim();
        // A whitespace-only selection is kept whole before the placeholder.
        string pre = core.Length == 0 ? selected : selected[..^selected.TrimStart().Length];
        string post = core.Length == 0 ? "" : selected[selected.TrimEnd().Length..];
        string content = core.Length == 0 ? placeholder : core;
        int sel = start + pre.Length + n;
        Replace(start, length, pre + marker + content + marker + post, sel, content.Length);
    }

    public void InsertLink()
    {
        int start = SelectionStart;
        int length = SelectionLength;
        string selected = Text.Substring(start, length);
        string clip = selected.Trim();
        // Surrounding whitespace stays outside the link, so only the trimmed text is replaced.
        start += length - selected.TrimStart().Length;
        length = clip.Length;
        if (Regex.IsMatch(clip, @"^(https?://|mailto:|www\.)\S+$"))
        {
            // Offset 1 and length 9 select "link text".
            Replace(start, length, "[link text](" + clip + ")", start + 1, 9);
            return;
        }
        if (clip.Length == 0) // caret alone: a full template with the text placeholder pre-selected
        {
            Replace(start, length, "[link text](https://)", start + 1, 9);
            return;
        }
        Replace(start, length, "[" + clip + "](https://)", start + clip.Length + 3, 8);
    }

    /// <summary>ATX heading level 1–6, or 0 for none; existing markers are cut first, and asking for the current level toggles it off.</summary>
    public void SetHeading(int level)
    {
        TransformLines(lines => lines.Select(line =>
        {
            // Each line toggles on its own, so a mixed selection can end with some lines at the
            // level and some cleared.
            Match m = Heading.Match(line);
            int current = m.Success ? m.Groups[1].Length : 0;
            // A line with no heading loses its leading whitespace before it gets a marker.
            string rest = m.Success ? line[m.Length..] : line.TrimStart(' ', '\t');
            // A blank line becomes a bare "# " unless headings are being cleared.
            if (IsBlank(line) && level == 0)
                return line;
            int target = level == current ? 0 : level;
            return target == 0 ? rest : new string('#', target) + " " + rest;
        }).ToList());
    }

    public void ToggleLineStyle(LineStyle style)
    {
        TransformLines(lines =>
        {
            var content = lines.Where(l => !IsBlank(l)).ToList();
            // Markers are removed only when every non-blank line already has the style; with no
            // content they are added. A plain bullet check excludes task items so "- [ ] x" does
            // not count as a bullet.
            bool removing = content.Count > 0 && content.All(line => style switch
            {
                LineStyle.Task => Task.IsMatch(line),
                LineStyle.Bullet => Bullet.IsMatch(line) && !Task.IsMatch(line),
                LineStyle.Numbered => Numbered.IsMatch(line),
                _ => Quote.IsMatch(line)
            });
            int n = 0;
            return lines.Select(line =>
            {
                // A lone blank line still gets a marker, ready for typing.
                if (IsBlank(line) && lines.Count > 1)
                    return line;
                // AnyList takes off any list marker first, so switching bullet to numbered
                // replaces it rather than stacking. Quote uses its own pattern, so list markers
                // under a quote stay.
                Match m = (style == LineStyle.Quote ? Quote : AnyList).Match(line);
                string indent = m.Success ? m.Groups[1].Value : line[..^line.TrimStart(' ', '\t').Length];
                string rest = m.Success ? line[m.Length..] : line.TrimStart(' ', '\t');
                return removing ? indent + rest : style switch
                {
                    LineStyle.Bullet => indent + "- " + rest,
                    LineStyle.Task => indent + "- [ ] " + rest,
                    LineStyle.Numbered => indent + (++n) + ". " + rest,
                    _ => indent + "> " + rest
                };
            }).ToList();
        });
    }

    /// <summary>
    /// Inserts a block (a code fence, a table, a rule) on its own lines. Blank lines are
    /// added only where there isn't one already between the block and the surrounding
    /// text. A caret on a blank line takes the block in place; otherwise the block goes
    /// after the caret's line.
    /// </summary>
    public void InsertBlock(string block, int relStart, int relLength)
    {
        string text = Text;
        var (caretLineStart, caretLineEnd) = LineAt(SelectionStart);
        int start = caretLineStart, end = caretLineEnd - caretLineStart;
        string before = "", after = "";
        // A blank caret line is replaced by the block. A blank line goes before it only when the
        // line above has text.
        if (IsBlank(text[caretLineStart..caretLineEnd]))
        {
            if (caretLineStart > 0)
            {
                var (plStart, plEnd) = LineAt(caretLineStart - 1);
                if (!IsBlank(text[plStart..plEnd]))
                    before = NewLine;
            }
        }
        else
        {
            // Insertion is at the end of the caret line's text, before its existing break. The
            // first NewLine ends that line and the second leaves a blank line.
            start = caretLineEnd;
            end = 0;
            before = NewLine + NewLine;
        }
        int nextNl = text.IndexOf('\n', caretLineEnd);
        // Only a following line with text gets a separating blank line.
        if (nextNl >= 0 && nextNl + 1 < text.Length)
        {
            var (nlStart, nlEnd) = LineAt(nextNl + 1);
            if (!IsBlank(text[nlStart..nlEnd]))
                after = NewLine;
        }
        Replace(start, end, before + block + after, start + before.Length + relStart, relLength);
    }

    public void InsertCodeBlock()
    {
        if (SelectionLength == 0)
        {
            // The caret lands on the empty line between the fences.
            InsertBlock("```" + NewLine + NewLine + "```", 3 + NewLine.Length, 0);
        }
        else
        {
            // The selection grows to whole lines and gets no surrounding blank lines, unlike
            // InsertBlock.
            var (start, end) = SelectedLines();
            string content = Text[start..end];
            Replace(start, end - start, "```" + NewLine + content + NewLine + "```",
                start + 3 + NewLine.Length, content.Length);
        }
    }

    public void InsertRule() => InsertBlock("---", 3, 0);

    /// <summary>A path for the markdown, relative to the document and "/"-separated where that is possible.</summary>
    public static string MarkdownPath(string file, string? documentPath)
    {
        string path = file;
        string? directory = documentPath == null ? null : Path.GetDirectoryName(documentPath);
        // Only a path on the same root as the document is made relative.
        if (directory != null && string.Equals(Path.GetPathRoot(directory), Path.GetPathRoot(file),
                StringComparison.OrdinalIgnoreCase))
        {
            path = Path.GetRelativePath(directory, file);
        }
        // Spaces and parentheses are escaped because they would cut a link destination short
        // inside "(...)".
        return path.Replace('\\', '/').Replace(" ", "%20").Replace("(", "%28").Replace(")", "%29");
    }
}
