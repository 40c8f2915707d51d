/*
 * Finds, parses, renders and edits pipe tables in the document text. TableAt grows a block outward
 * from a position over neighbouring lines that hold a pipe, anchors the table at the line above
 * the first delimiter row, and splits each row with Cells into trimmed cell texts, reading
 * alignments from the delimiter's colons. RenderTable writes rows back padded to shared column
 * widths and records every cell's span. TableCommand edits the lists of the MdTable it just
 * parsed, re-renders them, replaces the whole table span in one edit and uses the recorded span to
 * select the target cell.
 */
using System.Text;

namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// A table as plain cell texts: the run of lines with a pipe in them around a
    /// position, starting at the line above its first delimiter line; the header and
    /// body rows (without the delimiter row), the column alignments, and the position's
    /// row and column.
    /// </summary>
    private sealed record MdTable(int Start, int End, List<List<string>> Rows, List<TableAlign> Aligns,
        int Row, int Col);

    private MdTable? TableAtCaret() => TableAt(SelectionStart);

    private MdTable? TableAt(int caret)
    {
        string t = Text;
        // The clamp lets a position that has fallen past the end of the text still resolve to the
        // last line.
        caret = Math.Clamp(caret, 0, t.Length);
        (int Start, int End) r = LineAt(caret);

        // A line joins the block only if it has a pipe and is not blank, so a blank line always
        // ends the table.
        bool HasPipe((int Start, int End) r)
        {
            string line = t[r.Start..r.End];
            return line.Contains('|') && !IsBlank(line);
        }

        if (!HasPipe(r))
            return null;
        var block = new List<(int Start, int End)> { r };
        (int Start, int End) prev = r;
        while (prev.Start > 0)
        {
            // prev.Start - 1 is the newline ending the line above, so LineAt returns that whole
            // line.
            var above = LineAt(prev.Start - 1);
            if (!HasPipe(above))
                break;
            block.Insert(0, above);
            prev = above;
        }
        prev = r;
        while (true)
        {
            int nl = t.IndexOf('\n', prev.End);
            // Stops when no newline follows or the newline is the text's last character, so an
            // empty final line is never examined.
            if (nl < 0 || nl + 1 >= t.Length)
                break;
            var below = LineAt(nl + 1);
            if (!HasPipe(below))
                break;
            block.Add(below);
            prev = below;
        }

        int delimIndex = block.FindIndex(l => Delimiter.IsMatch(t[l.Start..l.End]));
        // Rejects both a missing delimiter (-1) and one on the block's first line (0), which would
        // leave no header row above it.
        if (delimIndex < 1)
            return null;
        // Pipe lines above the header are dropped, and a position among them is rejected just
        // below.
        var lines = block.Skip(delimIndex - 1).ToList();
        int caretIndex = lines.FindIndex(l => caret >= l.Start && caret <= l.End);
        if (caretIndex < 0)
            return null;
        var rows = new List<List<string>>
        {
            Cells(t[lines[0].Start..lines[0].End])
        };
        List<string> delimiter = Cells(t[lines[1].Start..lines[1].End]);
        rows.AddRange(lines.Skip(2).Select(l => Cells(t[l.Start..l.End])));
        // Short rows are padded with empty cells so every row has the same count. Since columns is
        // at least the delimiter's count, aligns also ends with exactly this many entries.
        int columns = Math.Max(rows.Max(x => x.Count), delimiter.Count);
        foreach (var row in rows)
            while (row.Count < columns)
                row.Add("");
        var aligns = delimiter.Select(c =>
        {
            bool left = c.StartsWith(':'), right = c.EndsWith(':');
            // ":--:" gives Center, ":--" Left, "--:" Right and "---" None.
            return left && right ? TableAlign.Center : left ? TableAlign.Left : right ? TableAlign.Right : TableAlign.None;
        }).ToList();
        while (aligns.Count < columns)
            aligns.Add(TableAlign.None);
        var caretLine = lines[caretIndex];
        // The header (index 0) and the delimiter line (index 1) both map to row 0. Body lines
        // shift down by one because the delimiter is not in Rows, so index 3 becomes row 2.
        int rowIndex = caretIndex <= 1 ? 0 : caretIndex - 1;
        int col = 0;
        bool escaped = false;
        foreach (char ch in t[caretLine.Start..caret])
        {
            if (ch == '|' && !escaped)
                col++;
            // A backslash escapes only the next character, so in "\\|" the pipe still separates
            // cells.
            escaped = ch == '\\' && !escaped;
        }
        bool startsWithPipe = t[caretLine.Start..caretLine.End].TrimStart().StartsWith('|');
        // Counting the leading pipe would make the first cell column 1. For "| a | b" with the
        // caret after "b", two pipes minus one gives column 1.
        int colIndex = Math.Clamp(col - (startsWithPipe ? 1 : 0), 0, columns - 1);
        return new MdTable(lines[0].Start, lines[^1].End, rows, aligns, rowIndex, colIndex);
    }

    /// <summary>Whether the caret is inside a table.</summary>
    public bool CaretInTable => TableAtCaret() != null;

    /// <summary>
    /// Splits a row into its cells on the unescaped pipes, taking off the row's outer
    /// pipes first.
    /// </summary>
    private static List<string> Cells(string line)
    {
        string s = line.Trim();
        if (s.StartsWith('|'))
            s = s[1..];
        // An escaped trailing pipe belongs to the last cell's text and is kept.
        if (s.EndsWith('|') && !s.EndsWith("\\|"))
            s = s[..^1];
        var cells = new List<string>();
        var cur = new StringBuilder();
        bool escaped = false;
        foreach (char ch in s)
        {
            if (ch == '|' && !escaped)
            {
                cells.Add(cur.ToString().Trim());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
            // Escaped pipes stay in the cell text with their backslash, so rendering writes them
            // back unchanged.
            escaped = ch == '\\' && !escaped;
        }
        cells.Add(cur.ToString().Trim());
        return cells;
    }

    /// <summary>Renders the table with one space of padding a side in each cell and its alignment row, returning every cell's text span in the result, keyed $"{row}/{col}".</summary>
    private (string Table, Dictionary<string, (int Start, int Length)> Cells) RenderTable(
        List<List<string>> rows, List<TableAlign> aligns)
    {
        int columns = aligns.Count;
        // The floor of three keeps a centered delimiter at ":-:" at the narrowest.
        int[] widths = Enumerable.Repeat(3, columns).ToArray(); // GitHub's minimum dash count
        foreach (var row in rows)
            for (int i = 0; i < Math.Min(columns, row.Count); i++)
                widths[i] = Math.Max(widths[i], Width(row[i]));
        var text = new StringBuilder();
        var cells = new Dictionary<string, (int, int)>();
        for (int r = 0; r < rows.Count; r++)
        {
            if (r > 0)
                text.Append(NewLine);
            var row = rows[r];
            var line = new StringBuilder("|");
            for (int i = 0; i < columns; i++)
            {
                string cell = i < row.Count ? row[i] : "";
                // Widths are in text elements and the span length is in chars. For a centered cell
                // "ab" in a width-5 column, extra is 3: one space goes left and two go right.
                int extra = widths[i] - Width(cell);
                int left = aligns[i] switch { TableAlign.Right => extra, TableAlign.Center => extra / 2, _ => 0 };
                line.Append(' ').Append(' ', left);
                // The start is relative to the whole rendered text: the earlier lines plus this
                // line so far, including its padding.
                cells[$"{r}/{i}"] = (text.Length + line.Length, cell.Length);
                line.Append(cell).Append(' ', extra - left).Append(" |");
            }
            text.Append(line);
            if (r == 0)
            {
                var dashes = Enumerable.Range(0, columns).Select(i => aligns[i] switch
                {
                    TableAlign.Left => ":" + new string('-', widths[i] - 1),
                    TableAlign.Right => new string('-', widths[i] - 1) + ":",
                    TableAlign.Center => ":" + new string('-', widths[i] - 2) + ":",
                    _ => new string('-', widths[i])
                });
                // The delimiter row is written only after row 0 and gets no cell keys, so key rows
                // match indexes into Rows.
                text.Append(NewLine).Append("| ").Append(string.Join(" | ", dashes)).Append(" |");
            }
        }
        return (text.ToString(), cells);
    }

    /// <summary>Drops the pending table tidy without tidying.</summary>
    public void ResetAutoTidy() => _editedTable = -1;

    /// <summary>
    /// Table editing in the usual shortcuts' shapes: rows go above or below the caret's
    /// row, columns left or right of its column — the alignment row grows and shrinks to
    /// match on every change — and the column alignment can be set from the keyboard.
    /// Returns false outside a table.
    /// </summary>
    public bool TableCommand(TableOp op)
    {
        MdTable? table = TableAtCaret();
        if (table == null)
            return false;
        List<List<string>> rows = table.Rows;
        List<TableAlign> aligns = table.Aligns;
        // Reads aligns.Count at call time, so a blank row matches the current column count.
        List<string> Blank() => Enumerable.Repeat("", aligns.Count).ToList();
        int row = table.Row, col = table.Col, columns = aligns.Count;
        switch (op)
        {
            case TableOp.RowAbove:
                // A row inserted above the header becomes the first body row instead.
                int insertAt = Math.Max(1, row); // above the header row goes under it
                rows.Insert(insertAt, Blank());
                row = insertAt;
                break;
            case TableOp.RowBelow:
                rows.Insert(row + 1, Blank());
                row++;
                break;
            case TableOp.DeleteRow:
                if (row == 0)
                {
                    Beep();
                    return true;
                }
                rows.RemoveAt(row);
                // Keeps the row in range after deleting the last row. With only the header left,
                // row 0 is selected.
                row = Math.Min(row, rows.Count - 1);
                break;
            case TableOp.ColLeft:
                foreach (var r in rows)
                    r.Insert(col, "");
                aligns.Insert(col, TableAlign.None);
                break;
            case TableOp.ColRight:
                foreach (var r in rows)
                    r.Insert(col + 1, "");
                aligns.Insert(col + 1, TableAlign.None);
                col++;
                break;
            case TableOp.DeleteCol:
                if (columns <= 1)
                {
                    Beep();
                    return true;
                }
                foreach (var r in rows)
                    r.RemoveAt(col);
                aligns.RemoveAt(col);
                // columns still holds the count before the deletion, so columns - 2 is the new
                // last column index.
                col = Math.Min(col, columns - 2);
                break;
            case TableOp.AlignLeft:
                aligns[col] = TableAlign.Left;
                break;
            case TableOp.AlignCenter:
                aligns[col] = TableAlign.Center;
                break;
            case TableOp.AlignRight:
                aligns[col] = TableAlign.Right;
                break;
            case TableOp.NextCell:
                if (col + 1 < columns)
                    col++;
                else if (row + 1 < rows.Count)
                {
                    row++;
                    col = 0;
                }
                else
                {
                    // Moving past the last cell of the last row appends a blank row and lands in
                    // its first cell.
                    rows.Add(Blank());
                    row++;
                    col = 0;
                }
                break;
            case TableOp.PrevCell:
                if (col > 0)
                    col--;
                else if (row > 0)
                {
                    row--;
                    col = columns - 1;
                }
                // At the header's first cell there is nowhere to go, and the position stays.
                break;
        }
        (string text, Dictionary<string, (int Start, int Length)> cells) = RenderTable(rows, aligns);
        (int Start, int Length) caret = cells[$"{row}/{col}"];
        // The cell span is relative to the rendered text, hence the offset by table.Start. The new
        // text covers the old span exactly.
        Replace(table.Start, table.End - table.Start, text, table.Start + caret.Start, caret.Length);
        return true;
    }
}
