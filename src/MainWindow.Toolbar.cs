/*
 * Builds the main window's toolbar and find bar, keeps their widgets in step with the window's
 * state, and runs find either over the editor text or through script in the rendered page. Toolbar
 * toggles check `_syncingToolbar`, so `UpdateToolbar` can set their states without firing their
 * actions. Formatting buttons and actions go through `Format`, which checks the Pro edition and
 * the editing state before applying a `MarkdownEditing` command. Find stores the last query it ran
 * in `_findQuery` and shows a current-of-total count, taken from the editor's matches or from a
 * two-number JSON array returned by page script. Helpers for the split divider, the file-tree walk
 * and a few static tables complete the partial class.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Gtk;

namespace MarkdownReader;

internal sealed partial class MainWindow
{
    private Widget BuildToolbar()
    {
        // The bar is wrapped in a horizontal scroller at the end, so a narrow window scrolls the
        // buttons instead of clipping them.
        var bar = Box.New(Orientation.Horizontal, 2);
        bar.AddCssClass("mdr-toolbar");

        _sidebarButton = ToggleButton.New();
        _sidebarButton.SetIconName("sidebar-show-symbolic");
        _sidebarButton.SetTooltipText("Show or hide the sidebar (Ctrl+Shift+L)");
        _sidebarButton.AddCssClass("flat");
        // `UpdateToolbar` calls `SetActive` with `_syncingToolbar` set, and this handler skips
        // those calls, so the sidebar is toggled only by a user click and a state refresh cannot
        // loop back into `ToggleSidebar`.
        _sidebarButton.OnToggled += (_, _) =>
        {
            if (!_syncingToolbar)
            {
                ToggleSidebar();
            }
        };

        _backButton = IconButton("go-previous-symbolic", "Back (Alt+Left)", () => GoBackAsync());
        _forwardButton = IconButton("go-next-symbolic", "Forward (Alt+Right)", () => GoForwardAsync());

        bar.Append(_sidebarButton);
        bar.Append(_backButton);
        bar.Append(_forwardButton);
        bar.Append(Separator());

        var modes = Box.New(Orientation.Horizontal, 0);
        modes.AddCssClass("linked");

        // Read is the group leader and Edit and Split join its group, so activating one mode
        // button deactivates the other two.
        _readButton = ModeButton(Label.New("Read"), "Reading view (Ctrl+1)", ViewMode.Read, null);

        // The Edit button's child is a badged label with empty text, with `_editLabel` put in
        // front of it; `UpdateToolbar` shows the label for Pro and the badge otherwise.
        var editContent = BadgedLabel("", out _editBadge, null);
        editContent.Prepend(_editLabel);
        _editButton = ModeButton(editContent, "Edit the Markdown source (Ctrl+2)", ViewMode.Edit, _readButton);

        _splitButton = ModeButton(Label.New("Split"), "Source and preview side by side (Ctrl+3)", ViewMode.Split, _readButton);

        modes.Append(_readButton);
        modes.Append(_editButton);
        modes.Append(_splitButton);
        bar.Append(modes);

        // The heading menu names the actions "paragraph" and "heading-1" to "heading-4"; the loop
        // runs levels 1 through 4.
        var headings = Gio.Menu.New();
        headings.AppendItem(Item("Paragraph", "paragraph", null));
        for (var level = 1; level <= 4; level++)
        {
            headings.AppendItem(Item($"Heading {level}", $"heading-{level}", null));
        }

        // The table menu has five sections; apart from "insert-table", its action names match the
        // `TableCommands` entries below.
        var table = Gio.Menu.New();
        table.AppendSection(null, Section([("Insert Table…", "insert-table", null)]));
        table.AppendSection(null, Section(
        [
            ("Add Row Above", "table-row-above", null),
            ("Add Row Below", "table-row-below", null),
            ("Delete Row", "table-delete-row", null),
        ]));
        table.AppendSection(null, Section(
        [
            ("Add Column Left", "table-col-left", null),
            ("Add Column Right", "table-col-right", null),
            ("Delete Column", "table-delete-col", null),
        ]));
        table.AppendSection(null, Section(
        [
            ("Align Column Left", "table-align-left", null),
            ("Align Column Center", "table-align-center", null),
            ("Align Column Right", "table-align-right", null),
        ]));
        table.AppendSection(null, Section([("Tidy Table", "table-tidy", null)]));

        // `UpdateToolbar` hides `_formatGroup` without Pro and makes it insensitive when not
        // editing; every button here still goes through `Format`, which repeats those checks.
        _formatGroup.Append(Separator());
        _formatGroup.Append(MenuButton("Heading", "Heading level", headings));
        // `ToggleInline` gets the marker that wraps the text and the placeholder text shown when
        // there is nothing to wrap.
        _formatGroup.Append(IconButton("format-text-bold-symbolic", "Bold (Ctrl+B)", () => Format(e => e.ToggleInline("**", "bold text"))));
        _formatGroup.Append(IconButton("format-text-italic-symbolic", "Italic (Ctrl+I)", () => Format(e => e.ToggleInline("_", "italic text"))));
        _formatGroup.Append(IconButton("format-text-strikethrough-symbolic", "Strikethrough (Ctrl+Shift+X)", () => Format(e => e.ToggleInline("~~", "text"))));
        _formatGroup.Append(TextButton("</>", "Inline code", () => Format(e => e.ToggleInline("`", "code"))));
        _formatGroup.Append(IconButton("insert-link-symbolic", "Link (Ctrl+K)", () => Format(e => e.InsertLink())));
        _formatGroup.Append(Separator());
        _formatGroup.Append(IconButton("view-list-bullet-symbolic", "Bulleted list (Ctrl+Shift+8)", () => Format(e => e.ToggleLineStyle(LineStyle.Bullet))));
        _formatGroup.Append(IconButton("view-list-ordered-symbolic", "Numbered list (Ctrl+Shift+7)", () => Format(e => e.ToggleLineStyle(LineStyle.Numbered))));
        _formatGroup.Append(TextButton("☐", "Task list (Ctrl+Shift+9)", () => Format(e => e.ToggleLineStyle(LineStyle.Task))));
        _formatGroup.Append(TextButton("“", "Quote", () => Format(e => e.ToggleLineStyle(LineStyle.Quote))));
        _formatGroup.Append(TextButton("{ }", "Code block", () => Format(e => e.InsertCodeBlock())));
        _formatGroup.Append(TextButton("—", "Horizontal rule", () => Format(e => e.InsertRule())));
        _formatGroup.Append(Separator());
        _formatGroup.Append(IconButton("insert-image-symbolic", "Insert image… (Ctrl+Shift+I)", () => InsertImageAsync()));
        _formatGroup.Append(MenuButton("Table", "Table", table));
        bar.Append(_formatGroup);

        // The expanding spacer pushes the authorship, terminal and find buttons to the right end
        // of the bar.
        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bar.Append(spacer);

        _authorsButton = ToggleButton.New();
        _authorsButton.SetChild(BadgedLabel("", out _authorsBadge, "avatar-default-symbolic"));
        _authorsButton.AddCssClass("flat");
        _authorsButton.AddCssClass("mdr-pressable");
        // The handler awaits `RequireProAsync`; when Pro is refused, `UpdateToolbar` resets the
        // button to `ShowsAuthorship`, which undoes the user's click.
        _authorsButton.OnToggled += async (_, _) =>
        {
            if (_syncingToolbar)
            {
                return;
            }

            if (await RequireProAsync())
            {
                ToggleShowAuthorship();
            }
            else
            {
                UpdateToolbar();
            }
        };
        bar.Append(_authorsButton);

        _terminalButton = ToggleButton.New();
        _terminalButton.SetChild(BadgedLabel("", out _terminalBadge, "utilities-terminal-symbolic"));
        _terminalButton.AddCssClass("flat");
        _terminalButton.AddCssClass("mdr-pressable");
        _terminalButton.OnToggled += (_, _) =>
        {
            if (!_syncingToolbar)
            {
                ToggleTerminal();
            }
        };
        bar.Append(_terminalButton);

        bar.Append(Separator());
        bar.Append(IconButton("edit-find-symbolic", "Find (Ctrl+F)", () => ShowFindBar(null, false)));

        // Vertical scrolling is off, and the natural height is passed up so the scroller is as
        // tall as the bar instead of collapsing.
        var scroller = ScrolledWindow.New();
        scroller.SetPolicy(PolicyType.Automatic, PolicyType.Never);
        scroller.SetPropagateNaturalHeight(true);
        scroller.SetChild(bar);
        return scroller;
    }

    private void BuildFindBar()
    {
        // These are the GDK key values for Return and keypad Enter, compared with the pressed key
        // below.
        const uint KeyReturn = 0xff0d;
        const uint KeyPadEnter = 0xff8d;

        var bar = Box.New(Orientation.Horizontal, 4);
        bar.AddCssClass("mdr-bar");

        _findBox.SetPlaceholderText("Find");
        _findBox.SetHexpand(false);
        _findBox.SetSizeRequest(240, -1);
        // A changed search text reruns the find from step 0 only when the normalized text differs
        // from the last query run, so an unchanged query keeps its position.
        _findBox.OnSearchChanged += async (_, _) =>
        {
            if (FindText != _findQuery)
            {
                await RunFindAsync(0);
            }
        };
        // Enter on new text starts a fresh search; Enter on the query already run moves to the
        // next match.
        _findBox.OnActivate += async (_, _) =>
        {
            if (FindText != _findQuery)
            {
                await RunFindAsync(0);
            }
            else
            {
                await FindStepAsync(1);
            }
        };
        _findBox.OnStopSearch += async (_, _) => await HideFindBarAsync();

        var keys = EventControllerKey.New();
        // The capture phase lets this controller see Shift+Enter before the entry handles it as an
        // activation, which would step forward instead of back.
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            var enter = e.Keyval == KeyReturn || e.Keyval == KeyPadEnter;
            // Plain Enter, or any other key, returns false and goes on to the entry, so it reaches
            // `OnActivate` as usual.
            if (!enter || (e.State & Gdk.ModifierType.ShiftMask) == 0)
            {
                return false;
            }

            // Shift+Enter steps back one match; returning true stops the key from reaching the
            // entry.
            FindStepAsync(-1);
            return true;
        };
        _findBox.AddController(keys);

        bar.Append(_findBox);
        bar.Append(IconButton("go-up-symbolic", "Previous match (Shift+F3)", () => FindStepAsync(-1)));
        bar.Append(IconButton("go-down-symbolic", "Next match (F3)", () => FindStepAsync(1)));
        bar.Append(BuildReplaceItems());

        _findCount.AddCssClass("mdr-dim");
        _findCount.SetMarginStart(8);
        bar.Append(_findCount);

        var spacer = Box.New(Orientation.Horizontal, 0);
        spacer.SetHexpand(true);
        bar.Append(spacer);

        bar.Append(TextButton("Done", "Close the find bar (Esc)", () => HideFindBarAsync()));

        _findBar.SetChild(bar);
        _findBar.SetTransitionType(RevealerTransitionType.SlideDown);
        // The bar slides down over 180 ms and starts hidden.
        _findBar.SetTransitionDuration(180);
        _findBar.SetRevealChild(false);
    }

    /// <summary>
    /// Copies window state onto every toolbar widget. `_syncingToolbar` stays true while it runs,
    /// so the toggled handlers ignore these changes, and the `finally` block clears the flag even
    /// if a call throws.
    /// </summary>
    private void UpdateToolbar()
    {
        _syncingToolbar = true;
        try
        {
            _sidebarButton.SetActive(SidebarShown);
            _backButton.SetSensitive(_back.Count > 0);
            _forwardButton.SetSensitive(_forward.Count > 0);

            var pro = Edition.IsPro;
            // Without Pro, Read is shown as active whatever `_mode` holds.
            _readButton.SetActive(!pro || _mode == ViewMode.Read);
            _editButton.SetActive(pro && _mode == ViewMode.Edit);
            _splitButton.SetActive(pro && _mode == ViewMode.Split);

            _editLabel.SetLabel(pro ? "Edit" : "");
            _editLabel.SetVisible(pro);
            _editBadge.SetVisible(!pro);
            _splitButton.SetVisible(pro);

            // There are three tooltip cases: without Pro it advertises Pro, with Pro and a bundled
            // document it says read-only, and otherwise it names the shortcut.
            _editButton.SetTooltipText(!pro
                ? "See what Markdown Pro adds: AI agents, who wrote what, editing and more"
                : IsBundled ? "This document is read-only" : "Edit the Markdown source (Ctrl+2)");
            _splitButton.SetTooltipText(IsBundled ? "This document is read-only" : "Source and preview side by side (Ctrl+3)");
            // Without Pro the Edit button stays sensitive, so a click reaches `ModeButton`'s
            // handler and opens the Pro tour; Split is hidden without Pro.
            _editButton.SetSensitive(!pro || !IsBundled);
            _splitButton.SetSensitive(!IsBundled);

            _formatGroup.SetVisible(pro);
            _formatGroup.SetSensitive(Editing);

            _authorsBadge.SetVisible(!pro);
            _authorsButton.SetActive(ShowsAuthorship);
            _authorsButton.SetTooltipText(pro
                ? "Show or hide who wrote what (Ctrl+Alt+A)"
                : "See who wrote what — you or your AI agent — Markdown Pro");

            _terminalBadge.SetVisible(!pro);
            _terminalButton.SetActive(TerminalVisible);
            _terminalButton.SetTooltipText(pro
                ? "Show or hide the terminal (Ctrl+`)"
                : "A terminal in the document's folder — Markdown Pro");

            // The status bar, terminal header and action states are refreshed while the flag is
            // still set.
            UpdateStatusBar();
            UpdateTerminalHeader();
            SyncActionStates();
        }
        finally
        {
            _syncingToolbar = false;
        }
    }

    /// <summary>
    /// This is `async void`, so callers do not wait for it. It checks Pro first and then the
    /// editing state, ringing the bell when not editing, and it focuses the editor view before
    /// running the command on `_edit`.
    /// </summary>
    private async void Format(Action<MarkdownEditing> command)
    {
        if (!await RequireProAsync())
        {
            return;
        }

        if (!Editing)
        {
            Window.ErrorBell();
            return;
        }

        _editor.View.GrabFocus();
        command(_edit);
    }

    /// <summary>
    /// Runs a table operation through `Format`; when `TableCommand` returns false, the editor view
    /// rings the bell.
    /// </summary>
    private void Table(TableOp op)
    {
        Format(e =>
        {
            if (!e.TableCommand(op))
            {
                _editor.View.ErrorBell();
            }
        });
    }

    private async Task InsertImageAsync()
    {
        // Both checks run before the file dialog opens; `Format` checks them again once the files
        // are chosen.
        if (!await RequireProAsync() || !Editing)
        {
            return;
        }

        // Each extension is listed in lower and upper case, so files with either case match the
        // Images filter.
        var files = await Dialogs.OpenFilesAsync(Window, "Insert Image", BaseDir,
        [
            Dialogs.Filter("Images",
            [
                "*.png", "*.jpg", "*.jpeg", "*.gif", "*.svg", "*.webp", "*.bmp",
                "*.PNG", "*.JPG", "*.JPEG", "*.GIF", "*.SVG", "*.WEBP", "*.BMP"
            ]),
            Dialogs.Filter("All files", ["*"])
        ]);

        if (files.Count == 0)
        {
            return;
        }

        // The alt text is the file name without its extension and with square brackets removed, so
        // "a[1].png" gives "![a1](…)". The path comes from `MarkdownPath` applied to the image and
        // the current document's path.
        var refs = files.Select(f =>
        {
            var alt = Path.GetFileNameWithoutExtension(f).Replace("[", "").Replace("]", "");
            return $"![{alt}]({MarkdownEditingBase.MarkdownPath(f, _path)})";
        });

        // Several images become one reference per line, inserted at the caret in a single edit.
        Format(e => e.InsertAtCaret(string.Join("\n", refs)));
    }

    private async Task InsertTableAsync()
    {
        if (!await RequireProAsync() || !Editing)
        {
            return;
        }

        // Columns range from 1 to 20 and rows from 1 to 200; both start at 3.
        var cols = SpinButton.NewWithRange(1, 20, 1);
        cols.SetValue(3);
        var rows = SpinButton.NewWithRange(1, 200, 1);
        rows.SetValue(3);

        var grid = Grid.New();
        grid.SetRowSpacing(8);
        grid.SetColumnSpacing(12);
        grid.SetHalign(Align.Center);

        var colsLabel = Label.New("Columns:");
        colsLabel.SetXalign(0);
        var rowsLabel = Label.New("Rows:");
        rowsLabel.SetXalign(0);

        grid.Attach(colsLabel, 0, 0, 1, 1);
        grid.Attach(cols, 1, 0, 1, 1);
        grid.Attach(rowsLabel, 0, 1, 1, 1);
        grid.Attach(rows, 1, 1, 1, 1);

        var dialog = Adw.AlertDialog.New("Insert Table", "Tab moves between cells.");
        dialog.SetExtraChild(grid);
        dialog.AddResponse("cancel", "Cancel");
        dialog.AddResponse("insert", "Insert");
        dialog.SetResponseAppearance("insert", Adw.ResponseAppearance.Suggested);
        dialog.SetDefaultResponse("insert");
        dialog.SetCloseResponse("cancel");

        // The `TaskCompletionSource` turns the dialog's response signal into something to await.
        // `TrySetResult` ignores any response after the first, and the close response counts as
        // "cancel".
        var reply = new TaskCompletionSource<string>();
        dialog.OnResponse += (_, e) => reply.TrySetResult(e.Response);
        dialog.Present(Window);

        if (await reply.Task != "insert")
        {
            return;
        }

        // `InsertTable` takes columns first and then rows.
        Format(e => e.InsertTable(cols.GetValueAsInt(), rows.GetValueAsInt()));
    }

    /// <summary>
    /// Carriage returns and newlines become spaces, so pasted "a\r\nb" is searched as "a  b", on
    /// one line.
    /// </summary>
    private string FindText => _findBox.GetText().Replace("\r", " ").Replace("\n", " ");

    /// <summary>
    /// The find target is chosen here: Edit mode uses the editor; Split mode uses the editor when
    /// focus is inside the editor view or replace is asked for (`&amp;&amp;` binds tighter than
    /// `||`); any other mode uses the page.
    /// </summary>
    private void ShowFindBar(string? query = null, bool replace = false)
    {
        var focus = Window.GetFocus();
        var inEditor = focus != null && IsInside(focus, _editor.View);
        _findInEditor = _mode == ViewMode.Edit || _mode == ViewMode.Split && (inEditor || replace);
        ShowReplaceItems(_findInEditor);

        if (query != null)
        {
            _findBox.SetText(query);
        }
        else if (_findInEditor)
        {
            // The selection is copied into the find box only if it is 1 to 200 characters long and
            // holds no newline.
            var length = _editor.SelectionLength;
            if (length > 0 && length <= 200 && !_editor.SelectedText.Contains('\n'))
            {
                _findBox.SetText(_editor.SelectedText);
            }
        }

        _findBar.SetRevealChild(true);

        // The replace box gets focus only when replace is asked for, the search is in the editor
        // and there is already find text.
        Widget target = replace && _findInEditor && _findBox.GetText().Length > 0 ? _replaceBox : _findBox;
        target.GrabFocus();

        // Clearing `_findQuery` makes the next comparison treat the box text as a new query; the
        // find then runs unawaited from step 0 if the box is not empty.
        _findQuery = "";
        if (_findBox.GetText().Length > 0)
        {
            RunFindAsync(0);
        }
    }

    /// <summary>
    /// In Edit mode the editor moves to the given line before the find bar opens with the query.
    /// </summary>
    private void StartFind(string query, int line)
    {
        if (_mode == ViewMode.Edit)
        {
            _editor.GoToLine(line);
        }

        ShowFindBar(query, false);
    }

    private async Task HideFindBarAsync()
    {
        _findBar.SetRevealChild(false);
        _findQuery = "";
        _findCount.SetLabel("");
        // Page highlights are cleared through script, guarded in case `mdFindClear` is not
        // defined.
        await RunScriptAsync("window.mdFindClear && window.mdFindClear();");

        if (Editing && _findInEditor)
        {
            _editor.View.GrabFocus();
        }
        else
        {
            _webView.GrabFocus();
        }
    }

    /// <summary>
    /// When the bar is hidden or its box is empty, this opens the find bar instead of stepping.
    /// </summary>
    private async Task FindStepAsync(int step)
    {
        if (!_findBar.GetRevealChild() || _findBox.GetText().Length == 0)
        {
            ShowFindBar(null, false);
            return;
        }

        await RunFindAsync(step);
    }

    /// <summary>
    /// The query is stored before searching, so later comparisons in the change and activate
    /// handlers see it as already run.
    /// </summary>
    private async Task RunFindAsync(int step)
    {
        var query = FindText;
        _findQuery = query;

        if (_findInEditor)
        {
            FindInEditor(query, step);
            return;
        }

        // The query is JSON-serialized, which makes it a valid JavaScript string literal; if
        // `mdFind` is missing, the script yields [0, 0].
        var json = await ScriptJsonAsync($"window.mdFind ? window.mdFind({JsonSerializer.Serialize(query)}, {step}) : [0, 0]");
        ShowFindCount(json);
    }

    private async Task RefreshFindCountAsync()
    {
        // The count is refreshed only for a page search while the bar is shown and a query has
        // been run.
        if (!_findBar.GetRevealChild() || _findInEditor || _findQuery.Length == 0)
        {
            return;
        }

        ShowFindCount(await ScriptJsonAsync("window.mdFindState ? window.mdFindState() : [0, 0]"));
    }

    private void ShowFindCount(string json)
    {
        int[] counts;
        try
        {
            // Null or malformed JSON falls back to two zeros.
            counts = JsonSerializer.Deserialize<int[]>(json) ?? new int[2];
        }
        catch (JsonException)
        {
            counts = new int[2];
        }

        // A missing entry reads as 0, so "[2]" gives current 2, total 0, and shows "No matches".
        SetFindCount(counts.Length > 0 ? counts[0] : 0, counts.Length > 1 ? counts[1] : 0);
    }

    private void SetFindCount(int current, int total)
    {
        // An empty query gives a blank label, zero matches give "No matches", and otherwise the
        // label reads like "3 of 7".
        _findCount.SetLabel(_findQuery.Length == 0 ? "" : total == 0 ? "No matches" : $"{current} of {total}");
    }

    /// <summary>
    /// Picks a match relative to the caret. With matches [5, 20, 40] and the caret at 20, step 1
    /// gives 40, step 0 gives 20 (so a selected match stays current) and step -1 gives 5.
    /// </summary>
    private void FindInEditor(string q, int step)
    {
        var matches = EditorMatches(q);
        if (matches.Count == 0)
        {
            SetFindCount(0, 0);
            return;
        }

        var caret = _editor.SelectionStart;
        var index = step < 0
            ? matches.FindLastIndex(m => m < caret)
            : step == 0
                ? matches.FindIndex(m => m >= caret)
                : matches.FindIndex(m => m > caret);

        // When no match fits, the search wraps: back goes to the last match and forward goes to
        // the first, so with the caret at 45, step 1 selects 5.
        if (index < 0)
        {
            index = step < 0 ? matches.Count - 1 : 0;
        }

        // The selection covers the query's length, and the count is 1-based.
        _editor.Select(matches[index], q.Length);
        _editor.ScrollCaret();
        SetFindCount(index + 1, matches.Count);
    }

    private static readonly TimeSpan AgentRunWindow = TimeSpan.FromMinutes(2);

    private static readonly uint BlankHash = Authorship.Hash("");

    private static readonly TimeSpan ContentImagesTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The script and stylesheet text are read from resources once, when the class is initialized.
    /// </summary>
    private static readonly string MarkedJs = ResourceScheme.Text("marked.min.js");
    private static readonly string ReaderJs = ResourceScheme.Text("reader.js");
    private static readonly string Css = ResourceScheme.Text("styles.css");

    /// <summary>
    /// A rendered image reference: the <c>![alt](</c> head, the suffix from the <c>)</c> onward,
    /// and the destination between them, however it is written — bare, or wrapped in angle
    /// brackets, which is what lets a path hold spaces.
    /// </summary>
    private static readonly Regex ImageRef = new(@"(!\[[^\]]*\]\()\s*<?((?<=<)[^>\n]+|[^)\s>]+)>?(\s+""[^""]*"")?\s*(\))", RegexOptions.Compiled);

    private static readonly string[] ImageExtensions =
    [
        ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".bmp"
    ];

    /// <summary>
    /// Puts the split divider at 42% of the current width (a width of 1000 gives 420, with the cast
    /// truncating). The false return fits a GLib callback, which is removed once it returns false.
    /// </summary>
    private bool PlaceSplitDivider()
    {
        _split.SetPosition((int)(_split.GetWidth() * 0.42));
        return false;
    }

    /// <summary>The toolbar's table commands, in menu order, and what each one names in its action.</summary>
    private static readonly (string Action, TableOp Op)[] TableCommands =
    [
        ("table-row-above", TableOp.RowAbove),
        ("table-row-below", TableOp.RowBelow),
        ("table-delete-row", TableOp.DeleteRow),
        ("table-col-left", TableOp.ColLeft),
        ("table-col-right", TableOp.ColRight),
        ("table-delete-col", TableOp.DeleteCol),
        ("table-align-left", TableOp.AlignLeft),
        ("table-align-center", TableOp.AlignCenter),
        ("table-align-right", TableOp.AlignRight),
        ("table-tidy", TableOp.Tidy),
    ];

    /// <summary>
    /// The sidebar pages' stack names.
    /// </summary>
    private static readonly string[] TabNames = ["outline", "files", "search"];

    /// <summary>
    /// Registers a named action with its accelerators that runs the command through `Format`, with
    /// the same Pro and editing checks as the toolbar buttons.
    /// </summary>
    private void FormatAction(string name, Action<MarkdownEditing> command, params string[] accels)
    {
        Action(name, () => Format(command), accels);
    }

    /// <summary>
    /// A filter for the document browser: folders and Markdown files pass, nothing else.
    /// </summary>
    internal static bool IsBrowsable(string? name)
    {
        // A folder passes whatever its name; a file must be a Markdown file.
        return name != null && (Directory.Exists(name) || FolderScan.IsMarkdownFile(name));
    }

    /// <summary>
    /// The subfolders and files of a folder, keyed by the folder's path <b>relative to the root</b>,
    /// with <c>""</c> the root itself. A folder seen for the first time is added to its parent too.
    /// </summary>
    private (SortedSet<string> Dirs, List<string> Files) FolderEntry(string rel, ref FileTreeWalk walk)
    {
        // A missing entry is created with its subfolders sorted case-insensitively in the current
        // culture. A new non-root folder is added to its parent, recursing until the root: "a/b"
        // creates "a/b", then "a" (adding "a/b" to it), then "" (adding "a").
        if (!walk.ByDir.TryGetValue(rel, out var parts))
        {
            parts =
            (
                new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase),
                new List<string>()
            );

            walk.ByDir[rel] = parts;

            // The root, "", has no parent, and this ends the recursion; an entry that already
            // exists returns early, so a parent link is added only once.
            if (rel.Length > 0)
            {
                FolderEntry(Path.GetDirectoryName(rel) ?? "", ref walk).Dirs.Add(rel);
            }
        }

        return parts;
    }

    /// <summary>The state of one walk of the file tree: its root, each folder's entries, and the rows made.</summary>
    private struct FileTreeWalk(string root)
    {
        /// <summary>
        /// The walk is passed by ref through the recursion; its fields are references, so every
        /// frame fills the same dictionary and row list.
        /// </summary>
        public readonly string Root = root;
        public readonly Dictionary<string, (SortedSet<string> Dirs, List<string> Files)> ByDir = new(StringComparer.Ordinal);
        public readonly List<FileRow> Rows = new();
    }

    /// <summary>The recursive walk, as its own frame.</summary>
    private void AddFolderRows(string rel, int depth, ref FileTreeWalk walk)
    {
        // rel must already be in ByDir, or the indexer throws.
        var (dirs, files) = walk.ByDir[rel];

        foreach (var dir in dirs)
        {
            // Folder keys are relative to the root; combining them with `Root` gives the path used
            // for the row and for the `_expandedDirs` check.
            var path = Path.Combine(walk.Root, dir);
            walk.Rows.Add(new FileRow(path, false, depth));

            // Only folders in `_expandedDirs` are walked, one level deeper, so their contents
            // appear right under their own row.
            if (_expandedDirs.Contains(path))
            {
                AddFolderRows(dir, depth + 1, ref walk);
            }
        }

        // Files come after all subfolders at the same depth, ordered by file name
        // case-insensitively.
        foreach (var file in files.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
        {
            walk.Rows.Add(new FileRow(file, true, depth));
        }
    }

    private Gtk.ToggleButton ModeButton(Widget child, string tip, ViewMode mode, ToggleButton? group)
    {
        var button = ToggleButton.New();
        button.SetChild(child);
        button.SetTooltipText(tip);
        if (group != null)
        {
            button.SetGroup(group);
        }

        // Grouped buttons also fire toggled when they lose the active state, so only a button
        // becoming active acts, and never during `UpdateToolbar`.
        button.OnToggled += (_, _) =>
        {
            if (_syncingToolbar || !button.GetActive())
            {
                return;
            }

            // Without Pro, choosing Edit or Split reactivates Read through `UpdateToolbar` and
            // opens the Pro tour; the view mode does not change.
            if (mode != ViewMode.Read && !Edition.IsPro)
            {
                UpdateToolbar();

                _app.OpenProTour();

                return;
            }

            SetViewMode(mode);
        };

        return button;
    }

    /// <summary>One heading in the outline.</summary>
    private sealed record OutlineItem(string Id, int Level, string Text);
}
