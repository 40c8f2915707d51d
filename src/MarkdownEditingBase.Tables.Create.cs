namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// Inserted at the caret's line (on a line of its own): a header row, a delimiter row
    /// and blank rows for filling in, the first header cell's text selected.
    /// </summary>
    public void InsertTable(int columns, int rows)
    {
        // The header gets "Column 1", "Column 2" and so on, followed by the requested number of
        // blank body rows.
        var cell = new List<List<string>>
        {
            Enumerable.Range(1, columns).Select(i => $"Column {i}").ToList()
        };
        for (int r = 0; r < rows; r++)
            cell.Add(Enumerable.Repeat("", columns).ToList());
        (string table, Dictionary<string, (int Start, int Length)> cells) =
            RenderTable(cell, Enumerable.Repeat(TableAlign.None, columns).ToList());
        // The first header cell's span becomes the selection, relative to the block.
        InsertBlock(table, cells["0/0"].Start, cells["0/0"].Length);
    }
}
