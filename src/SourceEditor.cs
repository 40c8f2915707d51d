using Gtk;

namespace MarkdownReader;

/// <summary>
/// The editable pane: one GtkSourceView holding the whole source, with GtkSourceView's own markdown
/// highlighting. Every offset in and out is a C# string index into <see cref="Text"/> (UTF-16),
/// converted to and from the buffer's character offsets, so the editing commands and the window
/// can index the text directly.
/// </summary>
internal sealed class SourceEditor : IDisposable
{
    /// <summary>Widest text column in the edit-only mode, in pixels.</summary>
    private const int CenteredWidth = 860;

    /// <summary>Author kinds and their line tints, light and dark.</summary>
    private static readonly (string Kind, string Light, string Dark)[] AuthorTints =
    [
        (Authorship.HumanKind, "#def7ed", "#133f34"),
        (Authorship.AiKind, "#ede7fe", "#2e2650"),
        (Authorship.ExternalKind, "#fef1d6", "#3a3014"),
    ];

    private readonly Adw.ClampScrollable _clamp;
    private readonly TextMark _scrollMark;
    private readonly Dictionary<string, TextTag> _authorTags = new();
    private bool _undoOrRedo;
    private bool _dark;

    public ScrolledWindow Scroller { get; }
    public GtkSource.View View { get; }
    public GtkSource.Buffer Buffer { get; }

    /// <summary>The outermost widget, to place in the window.</summary>
    public Widget Widget => Scroller;

    /// <summary>Any edit to the text.</summary>
    public event Action? TextChanged;

    /// <summary>The text became modified, or was saved or loaded.</summary>
    public event Action? ModifiedChanged;

    /// <summary>The view scrolled vertically.</summary>
    public event Action? Scrolled;

    /// <summary>An edit at a UTF-16 index: position, length, whether inserted, whether by undo or redo.</summary>
    public event Action<int, int, bool, bool>? Edited;

    /// <summary>The caret or the selection moved.</summary>
    public event Action? SelectionMoved;

    public SourceEditor()
    {
        Buffer = GtkSource.Buffer.New(null);
        Buffer.SetLanguage(GtkSource.LanguageManager.GetDefault().GetLanguage("markdown"));
        Buffer.SetHighlightSyntax(true);
        View = GtkSource.View.NewWithBuffer(Buffer);
        View.AddCssClass("mdr-editor");
        View.SetMonospace(true);
        View.SetWrapMode(WrapMode.WordChar);
        View.SetTabWidth(4);
        View.SetInsertSpacesInsteadOfTabs(true);
        View.SetLeftMargin(8);
        View.SetRightMargin(8);
        View.SetTopMargin(6);
        View.SetBottomMargin(6);
        _clamp = Adw.ClampScrollable.New();
        _clamp.SetMaximumSize(int.MaxValue / 2);
        _clamp.SetTighteningThreshold(int.MaxValue / 2);
        _clamp.SetChild(View);
        Scroller = ScrolledWindow.New();
        Scroller.SetChild(_clamp);
        Scroller.SetHexpand(true);
        Scroller.SetVexpand(true);
        Scroller.SetPolicy(PolicyType.Never, PolicyType.Automatic);
        _scrollMark = Buffer.CreateMark(null, StartIter(), true);
        foreach (var (kind, _, _) in AuthorTints)
        {
            _authorTags[kind] = TextTag.New("author-" + kind);
            Buffer.GetTagTable().Add(_authorTags[kind]);
        }

        Buffer.OnChanged += (_, _) => TextChanged?.Invoke();
        Buffer.OnModifiedChanged += (_, _) => ModifiedChanged?.Invoke();
        Buffer.OnUndo += (_, _) => _undoOrRedo = true;
        Buffer.OnRedo += (_, _) => _undoOrRedo = true;
        TextBuffer.UndoSignal.Connect(Buffer, (_, _) => _undoOrRedo = false, true);
        TextBuffer.RedoSignal.Connect(Buffer, (_, _) => _undoOrRedo = false, true);
        // An insertion is reported once the text is in (the location then follows it); a deletion
        // before it happens, while its range still describes the old text.
        TextBuffer.InsertTextSignal.Connect(Buffer, (_, e) =>
            Edited?.Invoke(IndexOf(e.Location) - e.Text.Length, e.Text.Length, true, _undoOrRedo), true);
        Buffer.OnDeleteRange += (_, e) =>
        {
            var start = IndexOf(e.Start);
            Edited?.Invoke(start, IndexOf(e.End) - start, false, _undoOrRedo);
        };
        Buffer.OnMarkSet += (_, e) => { if (e.Mark == Buffer.GetInsert()) SelectionMoved?.Invoke(); };
        View.GetVadjustment()!.OnValueChanged += (_, _) => Scrolled?.Invoke();
    }

    // ---- offsets ------------------------------------------------------------------------------

    private TextIter StartIter() { Buffer.GetStartIter(out var iter); return iter; }

    private TextIter EndIter() { Buffer.GetEndIter(out var iter); return iter; }

    /// <summary>The buffer position at a UTF-16 index of <see cref="Text"/>.</summary>
    private TextIter IterAt(int index)
    {
        var text = Text;
        index = Math.Clamp(index, 0, text.Length);
        var chars = index;
        // Each surrogate pair before the index is one character in the buffer.
        for (var i = 1; i < index; i++)
            if (char.IsLowSurrogate(text[i]) && char.IsHighSurrogate(text[i - 1])) chars--;
        Buffer.GetIterAtOffset(out var iter, chars);
        return iter;
    }

    /// <summary>The UTF-16 index of a buffer position.</summary>
    private int IndexOf(TextIter iter) => Buffer.GetText(StartIter(), iter, true).Length;

    private TextIter LineIter(int line)
    {
        Buffer.GetIterAtLine(out var iter, Math.Clamp(line, 0, Buffer.GetLineCount() - 1));
        return iter;
    }

    // ---- text ---------------------------------------------------------------------------------

    public string Text => Buffer.GetText(StartIter(), EndIter(), true);

    public int TextLength => Text.Length;

    public bool Modified => Buffer.GetModified();

    /// <summary>Marks the current text as saved.</summary>
    public void SetSavePoint() => Buffer.SetModified(false);

    /// <summary>Loads text as the clean baseline: no undo history, not modified, caret at the start.</summary>
    public void LoadText(string text)
    {
        Buffer.BeginIrreversibleAction();
        Buffer.SetText(text, -1);
        Buffer.EndIrreversibleAction();
        Buffer.PlaceCursor(StartIter());
        SetSavePoint();
    }

    public void InsertText(int position, string text) => Buffer.Insert(IterAt(position), text, -1);

    /// <summary>Replaces a range as one undo step.</summary>
    public void ReplaceRange(int start, int length, string text) => ReplaceAll([(start, length)], text);

    /// <summary>Replaces every range (start, length) with the same text, as one undo step.</summary>
    public void ReplaceAll(List<(int Start, int Length)> ranges, string text)
    {
        Buffer.BeginUserAction();
        try
        {
            // From the last range back, so earlier offsets stay valid.
            foreach (var (start, length) in ranges.OrderByDescending(r => r.Start))
            {
                var from = IterAt(start);
                var to = IterAt(start + length);
                Buffer.Delete(from, to);
                Buffer.Insert(IterAt(start), text, -1);
            }
        }
        finally { Buffer.EndUserAction(); }
    }

    // ---- selection ----------------------------------------------------------------------------

    public int Caret
    {
        get { Buffer.GetIterAtMark(out var iter, Buffer.GetInsert()); return IndexOf(iter); }
    }

    public int SelectionStart
    {
        get { Buffer.GetSelectionBounds(out var start, out _); return IndexOf(start); }
    }

    public int SelectionLength
    {
        get { Buffer.GetSelectionBounds(out var start, out var end); return IndexOf(end) - IndexOf(start); }
    }

    public string SelectedText
    {
        get { Buffer.GetSelectionBounds(out var start, out var end); return Buffer.GetText(start, end, true); }
    }

    public void SetEmptySelection(int position) => Buffer.PlaceCursor(IterAt(position));

    /// <summary>Selects <paramref name="length"/> characters from <paramref name="start"/>, the caret at the end.</summary>
    public void Select(int start, int length) => Buffer.SelectRange(IterAt(start + length), IterAt(start));

    public void ScrollCaret() => View.ScrollMarkOnscreen(Buffer.GetInsert());

    /// <summary>The index at a point of the view (widget coordinates), for a drop.</summary>
    public int PositionAt(double x, double y)
    {
        View.WindowToBufferCoords(TextWindowType.Widget, (int)x, (int)y, out var bx, out var by);
        View.GetIterAtLocation(out var iter, bx, by);
        return IndexOf(iter);
    }

    // ---- lines and scrolling ------------------------------------------------------------------

    public int LineCount => Buffer.GetLineCount();

    /// <summary>Top of the visible area, in buffer coordinates.</summary>
    public int TopY
    {
        get { View.GetVisibleRect(out var rect); return rect.Y; }
    }

    /// <summary>Top of a line, in buffer coordinates.</summary>
    public int LineY(int line)
    {
        View.GetLineYrange(LineIter(line), out var y, out _);
        return y;
    }

    /// <summary>The first line at least partly visible.</summary>
    public int FirstVisibleLine
    {
        get { View.GetLineAtY(out var iter, TopY, out _); return iter.GetLine(); }
    }

    /// <summary>Scrolls so that the line is at the top.</summary>
    public void ScrollToLine(int line)
    {
        Buffer.MoveMark(_scrollMark, LineIter(line));
        View.ScrollToMark(_scrollMark, 0, true, 0, 0);
    }

    /// <summary>Puts the caret at the start of a line and scrolls to it with two lines of context above.</summary>
    public void GoToLine(int line)
    {
        line = Math.Clamp(line, 0, LineCount - 1);
        Buffer.PlaceCursor(LineIter(line));
        ScrollToLine(Math.Max(0, line - 2));
    }

    private Adjustment Vertical => View.GetVadjustment()!;

    /// <summary>Vertical position as a 0–1 fraction of the scrollable range.</summary>
    public double ScrollFraction
    {
        get
        {
            var max = Vertical.GetUpper() - Vertical.GetPageSize();
            return max <= 0 ? 0 : Math.Clamp(Vertical.GetValue() / max, 0, 1);
        }
    }

    /// <summary>Moves the view to a fraction of the scrollable range, and the caret with it.</summary>
    public void ScrollToFraction(double fraction)
    {
        var max = Math.Max(0, Vertical.GetUpper() - Vertical.GetPageSize());
        Vertical.SetValue(Math.Clamp(fraction, 0, 1) * max);
        View.GetLineAtY(out var iter, (int)Vertical.GetValue(), out _);
        Buffer.PlaceCursor(iter);
    }

    // ---- appearance ---------------------------------------------------------------------------

    /// <summary>In the edit-only mode the text sits in a centred column.</summary>
    public bool Centered
    {
        get => _clamp.GetMaximumSize() == CenteredWidth;
        set
        {
            _clamp.SetMaximumSize(value ? CenteredWidth : int.MaxValue / 2);
            _clamp.SetTighteningThreshold(value ? CenteredWidth : int.MaxValue / 2);
        }
    }

    public void ApplyAppearance(bool dark, bool lineNumbers)
    {
        _dark = dark;
        Buffer.SetStyleScheme(GtkSource.StyleSchemeManager.GetDefault().GetScheme(dark ? "Adwaita-dark" : "Adwaita"));
        View.SetShowLineNumbers(lineNumbers);
        foreach (var (kind, light, darkTint) in AuthorTints)
            _authorTags[kind].SetProperty("paragraph-background", new GObject.Value(dark ? darkTint : light));
    }

    /// <summary>Tints each line by its author's kind (entry i for line i); null clears every tint.</summary>
    public void ShowAuthors(List<string?>? kinds)
    {
        foreach (var tag in _authorTags.Values) Buffer.RemoveTag(tag, StartIter(), EndIter());
        if (kinds is null) return;
        for (var line = 0; line < Math.Min(kinds.Count, LineCount); line++)
        {
            if (kinds[line] is not { } kind || !_authorTags.TryGetValue(kind, out var tag)) continue;
            var start = LineIter(line);
            var end = LineIter(line);
            end.ForwardToLineEnd();
            Buffer.ApplyTag(tag, start, end);
        }
    }

    public void Dispose()
    {
        TextChanged = null;
        ModifiedChanged = null;
        Scrolled = null;
        Edited = null;
        SelectionMoved = null;
    }
}
