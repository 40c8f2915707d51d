using ScintillaNET;

namespace MarkdownReader;

/// <summary>The editable pane on the Source tab; one Scintilla control holds the whole source.</summary>
internal sealed class SourceEditor : Scintilla
{
    /// <summary>
    /// Scintilla's SCI_SETMARGINLEFT message number, sent through DirectMessage.
    /// </summary>
    private const int SciSetMarginLeft = 2155;

    private static readonly Palette Light = new(
        Text: Color.FromArgb(31, 35, 40), Back: Color.White,
        Dim: Color.FromArgb(140, 149, 159), Muted: Color.FromArgb(101, 109, 118),
        Code: Color.FromArgb(130, 80, 223), Accent: Color.FromArgb(9, 105, 218),
        Gutter: Color.FromArgb(246, 248, 250), Selection: Color.FromArgb(182, 214, 253)
    );
    private static readonly Palette Dark = new(
        Text: Color.FromArgb(230, 237, 243), Back: Color.FromArgb(13, 17, 23),
        Dim: Color.FromArgb(110, 118, 129), Muted: Color.FromArgb(139, 148, 158),
        Code: Color.FromArgb(210, 168, 255), Accent: Color.FromArgb(88, 166, 255),
        Gutter: Color.FromArgb(13, 17, 23), Selection: Color.FromArgb(38, 79, 120)
    );
    /// <remarks>Line background markers for attribution — human/ai/external — with a light and a dark
    /// mode colour each.</remarks>
    private static readonly (string KindName, int Index, Color Light, Color Dark)[] AuthorMarkers =
    {
        ("human", 16, Color.FromArgb(16, 201, 127), Color.FromArgb(44, 245, 166)), // crisp green
        ("ai", 17, Color.FromArgb(139, 92, 246), Color.FromArgb(167, 139, 250)), // ai violet
        ("external", 18, Color.FromArgb(245, 167, 22), Color.FromArgb(251, 191, 36)), // reference amber
    };

    private bool _dark;
    private string _fontFamily = "Consolas";
    private bool _lineNumbers;
    private int _numberDigits;

    /// <summary>Fires when the view scrolls vertically, for cross-mode scroll sync.</summary>
    public event Action Scrolled;

    public SourceEditor()
    {
        BorderStyle = ScintillaNET.BorderStyle.None;
        UpdateUI += (_, e) => { if ((e.Change & UpdateChange.VScroll) != 0) Scrolled?.Invoke(); };
        // Runs on every edit but returns early unless the number of digits changes.
        TextChanged += (_, _) => UpdateNumberMargin();
    }

    /// <returns>The background colour of the current mode's palette.</returns>
    public Color EditorBackColor => (_dark ? Dark : Light).Back;

    /// <summary>
    /// Never negative, whichever end the caret is at.
    /// </summary>
    public new int SelectionLength => SelectionEnd - SelectionStart;

    /// <summary>Positions the caret with a selection <paramref name="length"/> characters long.</summary>
    /// <remarks>Anchored at <c>start + length</c> so the caret lands at the mapped position.</remarks>
    public void Select(int start, int length) => SetSelection(start + length, start);

    /// <summary>Replaces a character range as one undo step instead of reloading the whole text.</summary>
    public void ReplaceRange(int start, int length, string text)
    {
        BeginUndoAction();
        try
        {
            // The end is exclusive; a length of 0 inserts at start.
            SetTargetRange(start, start + length);
            ReplaceTarget(text);
        }
        finally { EndUndoAction(); }
    }

    /// <summary>Loads source text as the clean baseline: no undo history and the save point set to match.</summary>
    public void LoadText(string text)
    {
        // The text is set first; clearing undo and marking the save point afterwards keeps the
        // load itself from being undoable or counting as a modification.
        Text = text;
        EmptyUndoBuffer();
        SetSavePoint();
    }

    /// <summary>Lines the pane shows; wrapped segments count separately.</summary>
    private int DisplayLineCount
    {
        get
        {
            // Scintilla always has at least one line, even in an empty document.
            var last = Lines[Lines.Count - 1];
            return last.DisplayIndex + Math.Max(1, last.WrapCount);
        }
    }

    /// <summary>Vertical position as a 0-1 fraction, for cross-mode sync.</summary>
    /// <remarks>Measured in display lines rather than document lines: preview and rendered scroll by
    /// rendered height, which a long table or image makes far larger than its one source line.</remarks>
    public double ScrollFraction
    {
        get
        {
            var max = DisplayLineCount - LinesOnScreen;
            // With 120 display lines and 30 on screen, max is 90, so a first visible line of 45
            // gives 0.5.
            return max <= 0 ? 0 : Math.Clamp(FirstVisibleLine / (double)max, 0, 1);
        }
    }

    /// <summary>Moves the view to the given fraction of the scrollable range.</summary>
    public void ScrollToFraction(double fraction)
    {
        var max = Math.Max(0, DisplayLineCount - LinesOnScreen);
        var line = (int)Math.Round(Math.Clamp(fraction, 0, 1) * max);
        // Move the caret with the view, as GoToLine does.
        SetEmptySelection(Lines[DocLineFromVisible(line)].Position);
        FirstVisibleLine = line;
    }

    /// <summary>Scrolls to the given zero-based line and puts the caret there.</summary>
    public void GoToLine(int line)
    {
        line = Math.Clamp(line, 0, Lines.Count - 1);
        SetEmptySelection(Lines[line].Position);
        // Leaves up to two display lines of context above the target.
        FirstVisibleLine = Math.Max(0, Lines[line].DisplayIndex - 2);
    }

    /// <summary>Re-bases editor styles on the current mode's palette.</summary>
    public void ApplyAppearance(bool dark, string fontFamily, bool lineNumbers)
    {
        _dark = dark;
        _fontFamily = fontFamily;
        _lineNumbers = lineNumbers;
        // Before the handle exists, the values are only stored; OnHandleCreated applies them.
        if (IsHandleCreated) ApplyStyles();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        EolMode = Eol.CrLf;
        WrapMode = WrapMode.Word;
        WrapIndentMode = WrapIndentMode.Same;
        HScrollBar = false;
        UseTabs = false;
        TabWidth = 4;
        Technology = Technology.DirectWrite;
        // Scintilla's default line cut/delete/duplicate/transpose/copy and case chords are cleared.
        foreach (var chord in new[] { Keys.L | Keys.Control, Keys.L | Keys.Control | Keys.Shift, Keys.D | Keys.Control,
                     Keys.T | Keys.Control, Keys.T | Keys.Control | Keys.Shift, Keys.U | Keys.Control,
                     Keys.U | Keys.Control | Keys.Shift }) ClearCmdKey(chord);
        // Without the lexer the text is shown in the default style only.
        try { LexerName = "markdown"; } catch (InvalidOperationException) { } // the markdown lexer may be unavailable
        ApplyStyles();
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // Margin widths are in device pixels, so a DPI change must re-measure even if the digit
        // count is unchanged.
        if (IsHandleCreated) UpdateNumberMargin(force: true);
    }

    private void ApplyStyles()
    {
        var p = _dark ? Dark : Light;
        StyleResetDefault();
        var def = Styles[Style.Default];
        def.Font = _fontFamily;
        def.SizeF = 9.5f;
        def.ForeColor = p.Text;
        def.BackColor = p.Back;
        // StyleClearAll copies the default to every style, so the per-style settings below must
        // come after it or they would be overwritten.
        StyleClearAll(); // propagates the default to every style
        // Style numbers are the markdown lexer's style ids.
        SetStyle(2, p.Text, bold: true); // strong
        SetStyle(3, p.Text, bold: true); // strong, second form
        SetStyle(4, p.Text, italic: true); // emphasis
        SetStyle(5, p.Text, italic: true); // emphasis, second form
        foreach (var header in new[] { 6, 7, 8, 9, 10, 11 }) SetStyle(header, p.Text, bold: true); // headings 1-6
        SetStyle(13, p.Accent, bold: true); // bulleted items
        SetStyle(14, p.Accent, bold: true); // numbered items
        SetStyle(15, p.Muted); // block quotes
        SetStyle(16, p.Dim); // strikeout
        SetStyle(17, p.Dim); // horizontal rules
        SetStyle(18, p.Accent); // links
        SetStyle(12, p.Code); // indented code
        SetStyle(19, p.Code); // inline code
        SetStyle(20, p.Code); // inline code, second form
        SetStyle(21, p.Code); // fenced code blocks
        // Attribution tints, blended into the background behind the line.
        foreach (var (_, index, light, drk) in AuthorMarkers)
        {
            var m = Markers[index];
            m.Symbol = MarkerSymbol.Background;
            // Dark-mode human over (13,17,23) at 0.20 gives (19,63,52); light-mode human over
            // white at 0.14 gives (222,247,237).
            m.SetBackColor(Mix(_dark ? drk : light, p.Back, _dark ? 0.20 : 0.14));
        }
        var gutter = Styles[Style.LineNumber];
        gutter.ForeColor = p.Dim;
        gutter.BackColor = p.Gutter;
        CaretForeColor = p.Text;
        SelectionBackColor = p.Selection;
        Margins[0].Type = MarginType.Number;
        // Forced because a new font can change the digit width even when the count of digits stays
        // the same.
        UpdateNumberMargin(force: true);
    }

    /// <remarks>Sets fore, bold, and italic together.</remarks>
    private void SetStyle(int style, Color fore, bool bold = false, bool italic = false)
    {
        var s = Styles[style];
        s.ForeColor = fore;
        s.Bold = bold;
        s.Italic = italic;
    }

    /// <remarks>Blends one colour over another by <paramref name="amount"/>, for the line tint.</remarks>
    private static Color Mix(Color color, Color back, double amount) => Color.FromArgb(
        (int)Math.Round(back.R + (color.R - back.R) * amount),
        (int)Math.Round(back.G + (color.G - back.G) * amount),
        (int)Math.Round(back.B + (color.B - back.B) * amount));

    /// <remarks>Delete-all-then-add makes repeated calls an exact replace. Kinds for lines beyond the
    /// document are skipped rather than treated as an error.</remarks>
    public void ShowAuthors(IReadOnlyList<string> kinds)
    {
        foreach (var (_, index, _, _) in AuthorMarkers) Markers[index].DeleteAll();
        if (kinds is null) return;
        // Entry i of kinds tints document line i; null entries and unrecognised kind names leave
        // the line untinted.
        for (var line = 0; line < Math.Min(kinds.Count, Lines.Count); line++)
        {
            var kind = kinds[line];
            if (kind is null) continue;
            var marker = Array.FindIndex(AuthorMarkers, m => m.KindName == kind);
            if (marker >= 0) Lines[line].MarkerAdd(AuthorMarkers[marker].Index);
        }
    }

    /// <remarks>Sized from the actual line count: the digit width alone clipped four-digit numbers,
    /// and the default 16-pixel margin ignores the text size.</remarks>
    private void UpdateNumberMargin(bool force = false)
    {
        if (!IsHandleCreated) return;
        // At least three digits, so the margin does not widen at 10 and again at 100 lines. 1,234
        // lines give 4 digits, and hidden numbers give 0.
        var digits = _lineNumbers ? Math.Max(3, Lines.Count.ToString(System.Globalization.CultureInfo.InvariantCulture).Length) : 0;
        if (!force && digits == _numberDigits) return;
        _numberDigits = digits;
        Margins[0].Width = digits == 0 ? 0 :
            TextWidth(Style.LineNumber, new string('9', digits)) + LogicalToDeviceUnits(10);
        // A small gap between the margin and the text, wider when line numbers are shown.
        DirectMessage(SciSetMarginLeft, nint.Zero, LogicalToDeviceUnits(_numberDigits == 0 ? 1 : 6));
    }

    private sealed record Palette(
        Color Text, Color Back, Color Dim, Color Muted, Color Code, Color Accent, Color Gutter, Color Selection
    );
}
