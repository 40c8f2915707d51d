/*
 * Runs the terminal's AI-agent button, builds the main toolbar and the find bar, and sends
 * formatting, table, image and find commands to the editor or the rendered preview. Agent
 * detection results live in s_agentLocations, where null means detection has not produced results
 * yet. RunAgent turns the chosen agent into shell text through TerminalShell and types it into the
 * terminal. UpdateToolbar brings buttons and their matching menu items in line with the view mode,
 * the edition and read-only state. Find goes either to the editor or to page script in the
 * WebView, which returns a JSON [current, total] pair. _findQuery holds the last query actually
 * run, so typing or Enter searches again only when the text has changed.
 */
using System.Media;
using System.Text.Json;
using Microsoft.Win32;

namespace MarkdownReader;

sealed partial class MainForm
{
    /// <summary>
    /// Returns early once the form is disposed, so no disposed control is touched. An open dropdown
    /// is rebuilt in place so it shows the new results at once.
    /// </summary>
    void OnAgentsChanged()
    {
        if (IsDisposed) return;
        UpdateAgentButton();
        if (_termAgentButton!.DropDown.Visible) BuildAgentMenu();
    }

    /// <summary>
    /// A single "&amp;" in ToolStrip text marks a mnemonic, so it is doubled to show literally: an
    /// agent named "A&amp;B" gets the text "Run A&amp;&amp;B" and displays "Run A&amp;B". Tooltips
    /// need no such escaping.
    /// </summary>
    void UpdateAgentButton()
    {
        var agent = CurrentAgent;
        if (agent is not null)
        {
            _termAgentButton!.Text = $"Run {agent.Name}".Replace("&", "&&");
            _termAgentButton.ToolTipText = $"Start {agent.Name} in this terminal (the arrow lists other AI agents)";
            return;
        }

        _termAgentButton!.Text = "Run Agent";
        // With no current agent, the tooltip tells apart a detection still in progress from one
        // that found nothing.
        _termAgentButton.ToolTipText = DetectingAgents
            ? "Looking for installed AI agents…"
            : "No AI agent is installed — choose one to install";
    }

    void BuildAgentMenu()
    {
        var items = _termAgentButton!.DropDownItems;
        // The items are copied to a list first because disposing an item can remove it from the
        // collection being walked. Old items are disposed rather than only cleared, so repeated
        // rebuilds do not leave them behind.
        foreach (var item in items.Cast<ToolStripItem>().ToList()) item.Dispose();
        items.Clear();

        if (s_agentLocations is null)
        {
            // Until detection finishes, only this disabled placeholder and Refresh are shown.
            items.Add(new ToolStripMenuItem("Looking for installed agents…") { Enabled = false });
        }
        else
        {
            var current = CurrentAgent;
            // Installed agents come first, and the current one is checked. The vendor is shown in
            // the shortcut-key column so it lines up on the right, and it is hidden when empty.
            var installed = AgentCatalog.Agents.Where(IsInstalled).ToList();
            foreach (var agent in installed)
            {
                var item = new ToolStripMenuItem(agent.Name.Replace("&", "&&"))
                {
                    Checked = agent == current,
                    ShortcutKeyDisplayString = agent.Vendor,
                    ShowShortcutKeys = agent.Vendor.Length > 0
                };
                item.Click += (_, _) => RunAgent(agent);
                items.Add(item);
            }

            var missing = AgentCatalog.Agents.Where(a => !IsInstalled(a)).ToList();
            if (missing.Count > 0)
            {
                // The separator is added only when installed agents are listed above, so the menu
                // never begins with a separator.
                if (installed.Count > 0) items.Add(new ToolStripSeparator());
                items.Add(new ToolStripMenuItem("Not Installed") { Enabled = false });
                foreach (var agent in missing)
                {
                    // Missing agents are greyed out and carry their docs link as a tooltip.
                    // Clicking one starts InstallAgent, not RunAgent.
                    var item = new ToolStripMenuItem($"Install {agent.Name}…".Replace("&", "&&"))
                    {
                        ForeColor = SystemColors.GrayText,
                        ShortcutKeyDisplayString = agent.Vendor,
                        ShowShortcutKeys = agent.Vendor.Length > 0,
                        ToolTipText = agent.Docs
                    };
                    item.Click += (_, _) => InstallAgent(agent);
                    items.Add(item);
                }
            }
        }

        // Refresh is always the last item. It is disabled while detection is running, so the menu
        // cannot start a second scan on top of it.
        items.Add(new ToolStripSeparator());
        var refresh = new ToolStripMenuItem("Refresh")
        {
            Enabled = !DetectingAgents,
            ToolTipText = "Look again for installed AI agents"
        };
        refresh.Click += (_, _) => DetectAgentsAsync(true);
        items.Add(refresh);
    }

    /// <summary>
    /// Runs as a fire-and-forget UI action. If detection has not run, it awaits detection first. It
    /// then checks IsDisposed again, because the form may close during the await.
    /// </summary>
    async void RunCurrentAgent()
    {
        if (s_agentLocations is null)
        {
            await DetectAgentsAsync(false);
            if (IsDisposed) return;
        }

        if (CurrentAgent is { } agent) RunAgent(agent);
        else _termAgentButton!.ShowDropDown(); // undetected agent configured — let them choose
    }

    void RunAgent(AgentDefinition agent)
    {
        // The order matters. The live-child check comes before anything else, so nothing is saved
        // or typed while a program runs in the terminal.
        if (_termSession?.HasRunningChild == true)
        {
            // Never type into a live process.
            System.Media.SystemSounds.Beep.Play();
            FocusTerminal();
            return;
        }

        // The choice is saved and shown on the button even when the agent turns out not to be
        // installed.
        AppSettings.TerminalAgent = agent.Id;
        UpdateAgentButton();

        // With no detection results, or no location for this agent, the terminal shows install
        // guidance instead of a command.
        if (s_agentLocations?.GetValueOrDefault(agent.Id) is not { } location)
        {
            WriteToTerminal(TerminalShell.AgentNotInstalledMessage(agent.Name, agent.Docs));
            FocusTerminal();
            return;
        }

        // With a live session, the command is built for that session's shell. Otherwise it is
        // built for the shell the terminal is about to start, where the typed text will run.
        // File.Exists is passed through as the file probe.
        TypeInTerminal(TerminalShell.RunAgent(_termSession is not null ? _termShellKind : CurrentShellKind(), location, agent.Command, agent.Args, File.Exists));
        // A run is noted at once only when a shell exists. Otherwise the agent is kept in
        // _termPendingAgent.
        if (_termSession is not null) NoteAgentRun(agent);
        else _termPendingAgent = agent; // recorded once its shell actually starts
    }

    /// <summary>
    /// Opens the agent's docs page and also prints the same not-installed guidance in the terminal,
    /// then moves focus there.
    /// </summary>
    void InstallAgent(AgentDefinition agent)
    {
        OpenWebLink(agent.Docs);
        WriteToTerminal(TerminalShell.AgentNotInstalledMessage(agent.Name, agent.Docs));
        FocusTerminal();
    }

    /// The shell the terminal would start, for when it isn't
    /// running right now.
    static ShellKind CurrentShellKind() =>
        TerminalShell.Choose(
            TerminalShell.SplitPath(Environment.GetEnvironmentVariable("PATH")),
            Environment.SystemDirectory,
            Environment.GetEnvironmentVariable("ComSpec"),
            File.Exists).Kind;

    /// <summary>
    /// Reads the "Path" value of a registry key. Returns null when the key is missing or the value
    /// is not a string. It also returns null on the three listed I/O, access and security
    /// exceptions. Any other exception propagates.
    /// </summary>
    static string? RegistryPath(RegistryKey root, string keyPath)
    {
        try { using var key = root.OpenSubKey(keyPath); return key?.GetValue("Path") as string; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { return null; }
    }

    /// <summary>
    /// True in both Edit and Split modes.
    /// </summary>
    bool Editing => _mode != ViewMode.Read;

    /// <summary>
    /// Builds the toolbar in three groups. The sidebar, navigation and mode buttons come first. The
    /// authoring buttons come next, kept in _proToolbarItems so UpdateToolbar can hide them outside
    /// Pro. Find, Terminal and authorship sit right-aligned at the end.
    /// </summary>
    void BuildToolbar()
    {
        // Mode buttons are ProBadgeButtons, so UpdateToolbar can show a badge on them in the
        // non-Pro edition.
        ProBadgeButton ModeButton(string text, string tip, Action onClick)
        {
            var button = new ProBadgeButton(text) { ToolTipText = tip, DisplayStyle = ToolStripItemDisplayStyle.Text };
            button.Click += (_, _) => onClick();
            return button;
        }

        _toolbar.Renderer = new ToolbarRenderer();

        _sidebarButton  = PlainButton("☰", "Show or hide the sidebar (Ctrl+Shift+L)", ToggleSidebar);
        _backButton     = PlainButton("◀", "Back (Alt+Left)", GoBack);
        _forwardButton  = PlainButton("▶", "Forward (Alt+Right)", GoForward);
        _readButton     = PlainButton("Read", "Reading view (Ctrl+1)", () => SetMode(ViewMode.Read));
        _editButton     = ModeButton("Edit",  "Edit the Markdown source (Ctrl+2)", () => SetMode(ViewMode.Edit));
        _splitButton    = ModeButton("Split", "Source and preview side by side (Ctrl+3)", () => SetMode(ViewMode.Split));

        // SetHeading(0) is the "Paragraph" choice, as opposed to levels 1 to 4.
        var headingButton = DropButton("Heading", "Heading level", new (string, Action?)[]
        {
            ("Paragraph", () => Format(e => e.SetHeading(0))),
            ("Heading 1", () => Format(e => e.SetHeading(1))),
            ("Heading 2", () => Format(e => e.SetHeading(2))),
            ("Heading 3", () => Format(e => e.SetHeading(3))),
            ("Heading 4", () => Format(e => e.SetHeading(4)))
        });

        var table = DropButton("Table", "Table", new (string, Action?)[]
        {
            ("Insert Table…", InsertTable),
            ("-",   null),
            ("Add Row Above",     () => Table(TableOp.RowAbove)),
            ("Add Row Below",     () => Table(TableOp.RowBelow)),
            ("Delete Row",        () => Table(TableOp.DeleteRow)),
            ("-",   null),
            ("Add Column Left",   () => Table(TableOp.ColumnLeft)),
            ("Add Column Right",  () => Table(TableOp.ColumnRight)),
            ("Delete Column",     () => Table(TableOp.DeleteColumn)),
            ("-",   null),
            ("Align Column Left",   () => Table(TableOp.AlignLeft)),
            ("Align Column Center", () => Table(TableOp.AlignCenter)),
            ("Align Column Right",  () => Table(TableOp.AlignRight)),
            ("-",   null),
            ("Tidy Table",          () => Table(TableOp.Align))
        });
        table.DropDownOpening += (_, _) =>
        {
            // Every table item after Insert Table is enabled only while the caret line is a table
            // row. This is rechecked on each open.
            bool inTable = _edit is not null && _edit.CursorLine(out string text) && TableEditor.LineIsTableRow(text);
            // Skip(1) leaves Insert Table always enabled. When there is no editing surface (_edit
            // is null), inTable is false and the items are disabled.
            foreach (ToolStripItem i in table.DropDownItems.Cast<ToolStripItem>().Skip(1)) i.Enabled = inTable;
        };

        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            _sidebarButton, _backButton, _forwardButton,
            new ToolStripSeparator(),
            _readButton, _editButton, _splitButton
        });
        var after = new ToolStripItem[]
        {
            new ToolStripSeparator(),
            headingButton,
            PlainButton("B", "Bold (Ctrl+B)", () => Format(e => e.ToggleInline("**")), FontStyle.Bold, true),
            PlainButton("I", "Italic (Ctrl+I)", () => Format(e => e.ToggleInline("*")), FontStyle.Italic, true),
            PlainButton("S", "Strikethrough (Ctrl+Shift+X)", () => Format(e => e.ToggleInline("~~")), FontStyle.Strikeout, true),
            PlainButton("</>", "Inline code", () => Format(e => e.ToggleInline("`")), FontStyle.Regular, true),
            PlainButton("Link", "Link (Ctrl+K)", () => Format(e => e.InsertLink()), FontStyle.Regular, true),
            new ToolStripSeparator(),
            PlainButton("• List", "Bulleted list (Ctrl+Shift+8)", () => Format(e => e.ToggleBlockPrefix("- ")), FontStyle.Regular, true),
            PlainButton("1. List", "Numbered list (Ctrl+Shift+7)", () => Format(e => e.ToggleBlockPrefix("1. ")), FontStyle.Regular, true),
            PlainButton("☐ Tasks", "Task list (Ctrl+Shift+9)", () => Format(e => e.ToggleBlockPrefix("- [ ] ")), FontStyle.Regular, true),
            PlainButton("“ Quote", "Quote", () => Format(e => e.ToggleBlockPrefix("> ")), FontStyle.Regular, true),
            PlainButton("{ }", "Code block", () => Format(e => e.InsertCodeBlock()), FontStyle.Regular, true),
            PlainButton("—", "Horizontal rule", () => Format(e => e.InsertAfterBlock("---")), FontStyle.Regular, true),
            new ToolStripSeparator(),
            PlainButton("Image", "Insert image… (Ctrl+Shift+I)", InsertImage, FontStyle.Regular, true),
            table
        };
        // These items are added after the mode buttons and before the right-aligned group.
        _toolbar.Items.AddRange(after);
        _proToolbarItems.AddRange(after); // authoring aids, not the sidebar and modes

        var findButton = new ToolStripButton("Find") { ToolTipText = "Find (Ctrl+F)", Alignment = ToolStripItemAlignment.Right };
        findButton.Click += (_, _) => ShowFindBar();

        _terminalButton = new ProBadgeButton("Terminal")
        {
            DisplayStyle = ToolStripItemDisplayStyle.Text,
            Alignment = ToolStripItemAlignment.Right
        };
        _terminalButton.Click += (_, _) => ToggleTerminal();

        _authorsButton.Alignment = ToolStripItemAlignment.Right;

        _toolbar.Items.AddRange(new ToolStripItem[]
        {
            findButton,
            new ToolStripSeparator { Alignment = ToolStripItemAlignment.Right },
            _terminalButton,
            _authorsButton
        });
    }

    /// <summary>
    /// Enter runs a fresh search from the start when the text differs from the last query.
    /// Otherwise it steps to the next match, or the previous one with Shift. SuppressKeyPress keeps
    /// Enter and Escape from also reaching the text box.
    /// </summary>
    void BuildFindBar()
    {
        var previous = new ToolStripButton("◀") { ToolTipText = "Previous match (Shift+F3)" };
        previous.Click += async (_, _) => await FindStepAsync(-1);
        var next = new ToolStripButton("▶") { ToolTipText = "Next match (F3)" };
        next.Click += async (_, _) => await FindStepAsync(1);
        var close = new ToolStripButton("Done") { Alignment = ToolStripItemAlignment.Right };
        close.Click += async (_, _) => await HideFindBarAsync();

        _findBox.TextChanged += async (_, _) =>
        {
            // Comparing with _findQuery skips a search when the text did not change from the last
            // query run.
            if (FindText != _findQuery) await RunFindAsync(0);
        };
        _findBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                if (FindText != _findQuery) await RunFindAsync(0);
                else await FindStepAsync(e.Shift ? -1 : 1);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                await HideFindBarAsync();
            }
        };

        _findBar.Items.AddRange(new ToolStripItem[] { new ToolStripLabel("Find:"), _findBox, previous, next });
        // The replace controls sit between the navigation arrows and the match count.
        _findBar.Items.AddRange(BuildReplaceItems().ToArray());
        _findBar.Items.AddRange(new ToolStripItem[] { _findCount, close });
    }

    /// The toolbar strip and the find bar slide their height rather than
    /// popping.
    static void SlideBar(Animation animation, Control bar, bool show)
    {
        // Any slide still in flight is finished first, so two animations never fight over Height.
        // A call that asks for the state the bar is already in does nothing.
        animation.Finish();
        if (show == bar.Visible) return;
        // AutoSize is switched off so the animation can set Height directly. It is switched back
        // on when the slide completes.
        bar.AutoSize = false;
        if (show)
        {
            // The full height is measured at the parent's width, or the bar's own width without a
            // parent, before the bar is set to 0 and made visible.
            int fullHeight = bar.GetPreferredSize(new Size(bar.Parent?.ClientSize.Width ?? bar.Width, 0)).Height;
            bar.Height = 0;
            bar.Visible = true;
            animation.Run(0, fullHeight, h => bar.Height = h, () => bar.AutoSize = true);
        }
        else animation.Run(bar.Height, 0, h => bar.Height = h, () => { bar.Visible = false; bar.AutoSize = true; });
    }

    void UpdateToolbar()
    {
        // Each toolbar button and its matching menu item share one state through chained
        // assignment.
        _sidebarButton.Checked = _sidebarMenuItem.Checked = !_outer.Panel1Collapsed;
        _backButton.Enabled = _backMenuItem.Enabled = _back.Count > 0;
        _forwardButton.Enabled = _forwardMenuItem.Enabled = _forward.Count > 0;
        _readButton.Checked = _mode == ViewMode.Read;
        _editButton.Checked = _mode == ViewMode.Edit;
        _splitButton.Checked = _mode == ViewMode.Split;

        bool pro = Edition.IsPro;
        // Outside Pro, Edit shows only its badge. It stays enabled even for read-only documents,
        // so it can still be clicked there.
        _editButton.Text = pro ? "Edit" : "";
        _editButton.ShowBadge = !pro;
        _splitButton.Visible = pro;
        _editButton.ToolTipText = !pro ? "See what Markdown Pro adds: AI agents, who wrote what, editing and more"
            : IsReadOnly ? "This document is read-only" : "Edit the Markdown source (Ctrl+2)";
        _splitButton.ToolTipText = IsReadOnly ? "This document is read-only" : "Source and preview side by side (Ctrl+3)";
        _editButton.Enabled = !pro || !IsReadOnly;
        // _modeMenuItems is indexed by the ViewMode integer value, as the loop at the end of this
        // method relies on. Entries 1 and 2 are therefore disabled for read-only documents.
        _modeMenuItems[1].Enabled = _modeMenuItems[2].Enabled = _splitButton.Enabled = !IsReadOnly;
        foreach (var item in _proToolbarItems) item.Visible = pro;
        // Formatting items stay enabled outside Pro, so a click reaches Format and its RequirePro
        // check.
        foreach (var item in _formatItems) item.Enabled = Editing || !pro;

        _terminalButton.ShowBadge = !pro;
        _terminalMenuItem.Checked = _terminalButton.Checked = TerminalVisible;
        _terminalButton.ToolTipText = pro ? "Show or hide the terminal (Ctrl+`)" : "A terminal in the document's folder — Markdown Pro";
        UpdateAuthorshipControls();
        UpdateStatusBar();
        // Buy shows only with no license, on a non-developer build, and while purchasing is open.
        _buyMenuItem.Visible = Edition.License is null && !Edition.DeveloperBuild && LemonSqueezy.PurchasingOpen;
        UpdateTerminalHeader();
        _licenseMenuItem.Text = pro ? "Markdown Pro &License…" : "&Upgrade to Markdown Pro…";
        _aboutMenuItem.Text = $"&About {Edition.DisplayName}";
        for (int i = 0; i < _modeMenuItems.Count; i++) _modeMenuItems[i].Checked = (int)_mode == i;
    }

    /// <summary>
    /// The Pro check runs first, then the mode check, which beeps in Read mode. The editor is
    /// focused before the command runs so it works on the editor's caret and selection.
    /// </summary>
    void Format(Action<MarkdownEditing> command)
    {
        if (!RequirePro()) return; // editing is Pro
        if (!Editing) { SystemSounds.Beep.Play(); return; }
        _editor.Focus();
        command(_edit);
    }

    void Table(TableOp op) => Format(e => e.TableCommand(op));

    /// <summary>
    /// A bracket in a file name would close the alt text early, so brackets are removed: "a[1].png"
    /// becomes "![a1](…)". Each selected file becomes one reference, and the references are joined
    /// with CRLF, one per line. The path comes from MarkdownEditingBase.MarkdownPath, with the file
    /// path and the current document path (_path).
    /// </summary>
    void InsertImage()
    {
        if (!RequirePro() || !Editing) return;
        using var dialog = new OpenFileDialog
        {
            Title = "Insert Image",
            Multiselect = true,
            Filter = "Images (*.png;*.jpg;*.jpeg;*.gif;*.svg;*.webp;*.bmp)|*.png;*.jpg;*.jpeg;*.gif;*.svg;*.webp;*.bmp|All files (*.*)|*.*",
            InitialDirectory = BaseDir
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var refs = dialog.FileNames.Select(f =>
        {
            string alt = Path.GetFileNameWithoutExtension(f).Replace("[", "").Replace("]", "");
            return $"![{alt}]({MarkdownEditingBase.MarkdownPath(f, _path)})";
        });
        Format(e => e.InsertAtCaret(string.Join("\r\n", refs)));
    }

    /// <summary>
    /// The dialog offers 1–20 columns and 1–200 rows, 3 each by default. Format runs the command at
    /// once, so cols and rows are read before the using block disposes the dialog.
    /// </summary>
    void InsertTable()
    {
        if (!RequirePro() || !Editing) return;
        using var dialog = new Form
        {
            Text = "Insert Table", FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            StartPosition = FormStartPosition.CenterParent, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font("Segoe UI", 9F)
        };
        var cols = new NumericUpDown { Minimum = 1, Maximum = 20, Value = 3, Width = 60 };
        var rows = new NumericUpDown { Minimum = 1, Maximum = 200, Value = 3, Width = 60 };
        var ok = new Button { Text = "Insert", DialogResult = DialogResult.OK, AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
        // With two columns, controls fill left to right: the two label/box pairs, then the hint
        // and the buttons on the last row.
        var layout = new TableLayoutPanel
        {
            ColumnCount = 2, AutoSize = true, Padding = new Padding(MaxFolderDepth)
        };
        layout.Controls.Add(new Label { Text = "Columns:", AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(cols);
        layout.Controls.Add(new Label { Text = "Rows:", AutoSize = true, Anchor = AnchorStyles.Left });
        layout.Controls.Add(rows);
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(new Label { Text = "Tab moves between cells.", AutoSize = true, ForeColor = SystemColors.GrayText });
        layout.Controls.Add(buttons);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        Format(e => e.InsertTable((int)cols.Value, (int)rows.Value));
    }

    /// <summary>
    /// Line breaks become spaces, so a pasted "foo\r\nbar" is searched as "foo  bar", with two
    /// spaces.
    /// </summary>
    string FindText => _findBox.Text.Replace("\r", " ").Replace("\n", " ");

    void ShowFindBar(string? query = null, bool replace = false)
    {
        // The editor is searched in Edit mode, or in Split mode when the editor has focus or
        // replace was asked for. Otherwise the rendered preview is searched.
        _findInEditor = _mode == ViewMode.Edit || (_mode == ViewMode.Split && (_editor.Focused || replace));
        ShowReplaceItems(_findInEditor);
        if (query is not null) _findBox.Text = query;
        else if (_findInEditor && _editor.SelectionLength is > 0 and <= 200 && !_editor.SelectedText.Contains('\n'))
            _findBox.Text = _editor.SelectedText;
        _findBarShown = true;
        SlideBar(_findAnimation, _findBar, true);
        // Focus goes to the replace box only when replace was asked for, the search targets the
        // editor, and there is text to find.
        var focus = replace && _findInEditor && _findBox.Text.Length > 0 ? _replaceBox : _findBox;
        focus.Focus();
        focus.SelectAll();
        // The last query is cleared so the next run counts as a new search. It then starts from
        // step 0 when there is text.
        _findQuery = "";
        if (_findBox.Text.Length > 0) _ = RunFindAsync(0);
    }

    void StartFind(string query, int line)
    {
        // In Edit mode, the editor moves to the given line before the search runs.
        if (_mode == ViewMode.Edit) _editor.GoToLine(line);
        ShowFindBar(query);
    }

    async Task HideFindBarAsync()
    {
        _findBarShown = false;
        SlideBar(_findAnimation, _findBar, false);
        _findQuery = "";
        _findCount.Text = "";
        // The script checks that the clear function exists before calling it, and it runs only
        // once the WebView is ready.
        if (_ready) await _webView.CoreWebView2.ExecuteScriptAsync("window.mdFindClear && window.mdFindClear();");
        // Focus goes back to the editor when the search was in the editor and editing is on.
        // Otherwise it goes to the preview.
        if (Editing && _findInEditor) _editor.Focus(); else _webView.Focus();
    }

    async Task FindStepAsync(int step)
    {
        // With the bar hidden or empty, F3 and the arrows open the bar instead of stepping.
        if (!_findBarShown || _findBox.Text.Length == 0) { ShowFindBar(); return; }
        await RunFindAsync(step);
    }

    async Task RunFindAsync(int step)
    {
        string query = FindText;
        // The query is recorded before dispatch, so the TextChanged and Enter handlers compare
        // against it.
        _findQuery = query;
        if (_findInEditor) { FindInEditor(query, step); return; }
        if (!_ready) return;
        // JsonSerializer turns the query into a JavaScript string literal with quotes and
        // backslashes escaped. When mdFind is not defined, the script returns [0, 0].
        string result = await _webView.CoreWebView2.ExecuteScriptAsync(
            $"window.mdFind ? window.mdFind({JsonSerializer.Serialize(query)}, {step}) : [0, 0]");
        ShowFindCount(result);
    }

    async Task RefreshFindCountAsync()
    {
        // Refreshes the count only for a preview search with an active query.
        if (!_ready || !_findBarShown || _findInEditor || _findQuery.Length == 0) return;
        ShowFindCount(await _webView.CoreWebView2.ExecuteScriptAsync("window.mdFindState ? window.mdFindState() : [0, 0]"));
    }

    void ShowFindCount(string json)
    {
        int[] pair;
        // A parse failure or a null result gives [0, 0], and a missing element counts as 0. For
        // example, "[2,5]" shows "2 of 5".
        try { pair = JsonSerializer.Deserialize<int[]>(json) ?? [0, 0]; } catch { pair = [0, 0]; }
        SetFindCount(pair.Length > 0 ? pair[0] : 0, pair.Length > 1 ? pair[1] : 0);
    }

    /// <summary>
    /// The label is empty when no query is active, and reads "No matches" when the total is 0.
    /// </summary>
    void SetFindCount(int current, int total)
        => _findCount.Text = _findQuery.Length == 0 ? "" : total == 0 ? "No matches" : $"{current} of {total}";
}
