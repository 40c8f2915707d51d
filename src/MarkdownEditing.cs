namespace MarkdownReader;

/// <summary>The markdown editing commands over the window's <see cref="SourceEditor"/>.</summary>
internal sealed class MarkdownEditing : MarkdownEditingBase
{
    private readonly SourceEditor _editor;

    public MarkdownEditing(SourceEditor editor) : base("\n")
    {
        _editor = editor;
        // Edits on table lines are noted, and the table is tidied once the caret leaves it.
        _editor.Edited += TrackEdit;
        _editor.SelectionMoved += SelectionChanged;
    }

    protected override string Text => _editor.Text;
    protected override int SelectionStart => _editor.SelectionStart;
    protected override int SelectionLength => _editor.SelectionLength;
    protected override int Caret => _editor.Caret;
    protected override void ReplaceRange(int start, int length, string text) => _editor.ReplaceRange(start, length, text);
    protected override void Select(int start, int length) => _editor.Select(start, length);
    protected override void ScrollCaret() => _editor.ScrollCaret();
    protected override void Beep() => _editor.View.ErrorBell();

    /// <summary>The caret moved: tidies a table it has left.</summary>
    public void SelectionChanged()
    {
        if (TidyPending) TidyIfLeft();
    }

    /// <summary>Inserts at <paramref name="position"/>, or at the caret when there is none.</summary>
    public void InsertAt(int? position, string text)
    {
        if (position is { } at) _editor.SetEmptySelection(at);
        InsertAtCaret(text);
    }
}
