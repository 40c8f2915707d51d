namespace MarkdownReader;

internal abstract partial class MarkdownEditingBase
{
    /// <summary>
    /// -1 means nothing is pending. Otherwise it is an offset inside the edited table, kept current
    /// by TrackEdit.
    /// </summary>
    private int _editedTable = -1;
    private bool _tidying;

    /// <summary>
    /// Notes an edit on a line carrying a pipe as a table to tidy later, and shifts the
    /// noted position for edits before it. Undo, redo and the tidy itself are not noted.
    /// </summary>
    protected void TrackEdit(int position, int length, bool inserted, bool undoOrRedo)
    {
        if (_editedTable >= 0)
        {
            // A deletion that covers the noted offset pulls it back to the deletion start.
            if (inserted && position < _editedTable)
                _editedTable += length;
            else if (!inserted && position < _editedTable)
                _editedTable = Math.Max(position, _editedTable - length);
        }
        // Offsets are shifted even for undo, redo and the tidy's own edit; only the noting is
        // skipped.
        if (_tidying || undoOrRedo)
            return;
        var (start, end) = LineAt(position);
        if (Text[start..end].Contains('|'))
            _editedTable = position;
    }

    protected bool TidyPending => _editedTable >= 0;

    /// <summary>
    /// One tidy per edited table once the caret has moved off it — not on the keystroke
    /// itself, since mid-typing a rebuild would disturb the typing. Only when the
    /// rendered form differs, and tables inside a code block are left alone.
    /// </summary>
    protected void TidyIfLeft()
    {
        if (_editedTable < 0)
            return;
        int caret = Caret;
        if (LineAt(caret).Start == LineAt(_editedTable).Start)
            return; // still on the edited line
        MdTable? table = TableAt(_editedTable);
        // A table that no longer parses, or that sits inside a fence, drops the pending tidy.
        if (table == null || InCodeBlock(table.Start))
        {
            _editedTable = -1;
            return;
        }
        // The caret is still inside the table: keep the pending tidy for when it leaves.
        if (caret >= table.Start && caret <= table.End)
            return;
        _editedTable = -1;
        string tidied = RenderTable(table.Rows, table.Aligns).Table;
        if (tidied == Text[table.Start..table.End])
            return; // already exactly how the renderer writes it
        // Set so the tidy's own edit is not noted as a new one. ReplaceRange leaves the selection
        // and scroll position untouched.
        _tidying = true;
        try
        {
            ReplaceRange(table.Start, table.End - table.Start, tidied);
        }
        finally
        {
            _tidying = false;
        }
    }

    /// <summary>True when an earlier line in the document opens a fence that is not yet closed.</summary>
    private bool InCodeBlock(int pos)
    {
        string text = Text;
        string? fence = null;
        foreach (string raw in text[..pos].Split('\n'))
        {
            string line = raw.TrimStart();
            if (fence != null)
            {
                // A fence closes on a line starting with the same three characters that opened it.
                if (line.StartsWith(fence))
                    fence = null;
            }
            else if (line.StartsWith("```") || line.StartsWith("~~~"))
            {
                fence = line[..3];
            }
        }
        return fence != null;
    }
}
