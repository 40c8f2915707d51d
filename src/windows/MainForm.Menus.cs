/*
 * Builds the main window's menu bar and handles the keyboard shortcuts that must work whatever has
 * focus. BuildMenu creates each command through Item, or through ProItem, which runs RequirePro
 * before the action and may show the upgrade prompt first. Menu items whose state changes later
 * are kept in fields and lists. Their checked and enabled state is recomputed in DropDownOpening
 * handlers each time a menu opens, so nothing has to track changes as they happen.
 * OnEditionChanged closes Pro-only features after a downgrade. ProcessCmdKey sees keys before the
 * focused control and consumes the ones it handles.
 */
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MarkdownReader;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Checks the find box, then the replace box, then the search box, and returns the first one
    /// that has focus, or null if none does.
    /// </summary>
    private TextBoxBase? FocusedTextBox => _findBox.TextBox.Focused ? _findBox.TextBox
        : _replaceBox.TextBox.Focused ? _replaceBox.TextBox : _searchBox.Focused ? _searchBox : null;
    /// <summary>
    /// Editor focus alone is not enough: it counts only while the window is in an editing mode.
    /// </summary>
    private bool EditorFocused => Editing && _editor.Focused;

    // Opens the upgrade prompt and returns whether Pro is now active.
    private bool RequirePro()
    {
        // Returns at once for Pro, with no UI.
        if (Edition.IsPro)
            return true;
        // The edition is read again after the prompt returns, so any change made inside the prompt
        // lets the calling command go ahead.
        UpgradePrompt.Show(this);
        return Edition.IsPro;
    }

    /// <summary>
    /// Title, toolbar and authorship tracking are refreshed on every edition change, whether it is
    /// an upgrade or a downgrade.
    /// </summary>
    private void OnEditionChanged()
    {
        // Downgrade back to Free closes anything Pro-only that is open.
        if (!Edition.IsPro)
        {
            if (Editing)
                SetMode(ViewMode.Read);
            EndTerminalSession();
            HideTerminal();
        }
        SyncAuthorshipTracking();
        UpdateTitle();
        UpdateToolbar();
    }

    /// <summary>
    /// Besides returning a new strip, this assigns the menu-item fields and appends to _formatItems
    /// and _modeMenuItems. Each call adds another set of entries to those lists.
    /// </summary>
    private MenuStrip BuildMenu()
    {
        var menu = new MenuStrip();

        var file = new ToolStripMenuItem("&File");
        // Opens a separate window through Program rather than replacing this document. The static
        // lambda captures nothing.
        file.DropDownItems.Add(ProItem("&New", Keys.Control | Keys.N, static () => Program.OpenNewWindow()));
        file.DropDownItems.Add(BuildTemplatesMenu());
        file.DropDownItems.Add(Item("&Open…", Keys.Control | Keys.O, OnOpen));
        file.DropDownItems.Add(Item("Open &Folder…", 0, OnOpenFolder));
        file.DropDownItems.Add(BuildRecentMenu());
        // Reload is also bound to Ctrl+R, which ProcessCmdKey handles regardless of focus.
        file.DropDownItems.Add(Item("&Reload", Keys.F5, (_, _) => Reload()));
        file.DropDownItems.Add(new ToolStripSeparator());
        file.DropDownItems.Add(ProItem("&Save", Keys.Control | Keys.S, () => SaveAsync()));
        file.DropDownItems.Add(ProItem("Save &As…",
            Keys.Control | Keys.Shift | Keys.S, () => SaveAsAsync()));
        file.DropDownItems.Add(new ToolStripSeparator());
        // Plain PDF export needs no Pro check, unlike the branded PDF, HTML, Word and email
        // exports below.
        file.DropDownItems.Add(Item("&Export as PDF…",
            Keys.Control | Keys.Shift | Keys.P, async (_, _) => await PrintToPdfAsync()));
        file.DropDownItems.Add(ProItem("Export &Branded PDF…", 0,
            ExportBrandedPdfAsync));
        file.DropDownItems.Add(ProItem("Export as &HTML…", 0, ExportHtmlAsync));
        file.DropDownItems.Add(ProItem("Export as &Word (.docx)…", 0, ExportWordAsync));
        var email = new ToolStripMenuItem("E&mail");
        email.DropDownItems.Add(ProItem("Email as &Formatted Text", 0, EmailFormattedAsync));
        email.DropDownItems.Add(ProItem("Email as &PDF Attachment", 0, EmailPdfAsync));
        file.DropDownItems.Add(email);
        file.DropDownItems.Add(Item("&Print…", Keys.Control | Keys.P, OnPrint));
        file.DropDownItems.Add(new ToolStripSeparator());
        // Oemcomma is the comma key, so the shortcut is Ctrl+,.
        file.DropDownItems.Add(Item("Op&tions…", Keys.Control | Keys.Oemcomma, OnOptions));
        file.DropDownItems.Add(new ToolStripSeparator());
        // Close ends only this window; Exit ends the whole application.
        file.DropDownItems.Add(Item("&Close", Keys.Control | Keys.W, (_, _) => Close()));
        file.DropDownItems.Add(Item("E&xit", 0, (_, _) => Application.Exit()));
        menu.Items.Add(file);

        var edit = new ToolStripMenuItem("&Edit");
        // Undo and Redo do nothing unless the view is ready or the editor has focus.
        edit.DropDownItems.Add(Item("&Undo", Keys.Control | Keys.Z, (_, _) => { if (_ready || EditorFocused) Undo(); }));
        edit.DropDownItems.Add(Item("&Redo", Keys.Control | Keys.Y, (_, _) => { if (_ready || EditorFocused) Redo(); }));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("Cu&t", Keys.Control | Keys.X, (_, _) => Cut()));
        edit.DropDownItems.Add(Item("&Copy", Keys.Control | Keys.C, (_, _) => Copy()));
        // The returned task is discarded so the click handler returns immediately.
        edit.DropDownItems.Add(Item("Styli&zed Copy", Keys.Control | Keys.Shift | Keys.C, (_, _) => _ = StylizedCopyAsync()));
        edit.DropDownItems.Add(Item("&Paste", Keys.Control | Keys.V, (_, _) => Paste()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        edit.DropDownItems.Add(Item("Select &All", Keys.Control | Keys.A, (_, _) => SelectAll()));
        edit.DropDownItems.Add(new ToolStripSeparator());
        // Find, Find Next and Find Previous all call the same ShowFindBarAsync. Find and Replace
        // calls it too, but behind the Pro check.
        edit.DropDownItems.Add(Item("&Find…", Keys.Control | Keys.F, (_, _) => ShowFindBarAsync()));
        edit.DropDownItems.Add(ProItem("Find and &Replace…", Keys.Control | Keys.H, ShowFindBarAsync));
        edit.DropDownItems.Add(Item("Find &Next", Keys.F3, (_, _) => ShowFindBarAsync()));
        edit.DropDownItems.Add(Item("Find Pre&vious", Keys.Shift | Keys.F3, (_, _) => ShowFindBarAsync()));
        menu.Items.Add(edit);

        var format = new ToolStripMenuItem("F&ormat");
        // Formatting-toolbar equivalent, for discoverability and keyboard/screen-reader access.
        format.DropDownItems.Add(FormatItem("&Bold", Keys.Control | Keys.B,
            e => e.ToggleInline("**", "bold text")));
        format.DropDownItems.Add(FormatItem("&Italic", Keys.Control | Keys.I,
            e => e.ToggleInline("_", "italic text")));
        format.DropDownItems.Add(FormatItem("&Strikethrough", Keys.Control | Keys.Shift | Keys.X,
            e => e.ToggleInline("~~", "text")));
        format.DropDownItems.Add(FormatItem("Inline &Code", 0, e => e.ToggleInline("`", "code")));
        format.DropDownItems.Add(FormatItem("&Link…", Keys.Control | Keys.K,
            e => e.InsertLink()));
        format.DropDownItems.Add(new ToolStripSeparator());
        // Level 0 is passed for a plain paragraph, and the loop below adds levels 1 through 4.
        format.DropDownItems.Add(FormatItem("&Paragraph", 0, e => e.SetHeading(0)));
        for (var level = 1; level <= 4; level++)
        {
            // A for-loop variable is shared across iterations. Without this copy, every lambda
            // would see its final value, 5, when clicked.
            var l = level;
            format.DropDownItems.Add(FormatItem($"Heading &{l}", 0, e => e.SetHeading(l)));
        }
        format.DropDownItems.Add(new ToolStripSeparator());
        // D8, D7 and D9 are the top-row digit keys, giving Ctrl+Shift+8, Ctrl+Shift+7 and
        // Ctrl+Shift+9.
        format.DropDownItems.Add(FormatItem("B&ulleted List", Keys.Control | Keys.Shift | Keys.D8,
            e => e.ToggleLineStyle(LineStyle.Bullet)));
        format.DropDownItems.Add(FormatItem("&Numbered List", Keys.Control | Keys.Shift | Keys.D7,
            e => e.ToggleLineStyle(LineStyle.Numbered)));
        format.DropDownItems.Add(FormatItem("&Task List", Keys.Control | Keys.Shift | Keys.D9,
            e => e.ToggleLineStyle(LineStyle.Task)));
        format.DropDownItems.Add(FormatItem("&Quote", 0, e => e.ToggleLineStyle(LineStyle.Quote)));
        format.DropDownItems.Add(FormatItem("Code Bloc&k", 0, e => e.InsertCodeBlock()));
        format.DropDownItems.Add(FormatItem("Hori&zontal Rule", 0, e => e.InsertRule()));
        format.DropDownItems.Add(new ToolStripSeparator());
        var imageItem = Item("Insert I&mage…", Keys.Control | Keys.Shift | Keys.I, OnInsertImage);
        _formatItems.Add(imageItem);
        format.DropDownItems.Add(imageItem);

        // Table editing acts on the table containing the cursor; Insert Table works anywhere.
        var table = new ToolStripMenuItem("T&able");
        _formatItems.Add(table);
        var insertTable = Item("&Insert Table…", 0, OnInsertTable);
        table.DropDownItems.Add(insertTable);
        table.DropDownItems.Add(new ToolStripSeparator());
        // A "-" entry becomes a separator. The TableOp paired with it is never read, because the
        // loop continues before creating an item.
        var tableOperations = new (string Text, TableOp Op)[]
        {
            ("Add Row &Above", TableOp.RowAbove),
            ("Add Row &Below", TableOp.RowBelow),
            ("&Delete Row", TableOp.DeleteRow),
            ("-", TableOp.Tidy),
            ("Add Column &Left", TableOp.ColLeft),
            ("Add Column &Right", TableOp.ColRight),
            ("Delete &Column", TableOp.DeleteCol),
            ("-", TableOp.Tidy),
            ("Align Column Le&ft", TableOp.AlignLeft),
            ("Align Column Cen&ter", TableOp.AlignCenter),
            ("Align Column Ri&ght", TableOp.AlignRight),
            ("-", TableOp.Tidy),
            ("T&idy Table", TableOp.Tidy),
        };
        foreach (var (text, op) in tableOperations)
        {
            if (text == "-") { table.DropDownItems.Add(new ToolStripSeparator()); continue; }
            // The foreach variable is fresh on each iteration, so each item's lambda applies its
            // own op.
            table.DropDownItems.Add(Item(text, 0, (_, _) => ApplyTableOperation(op)));
        }
        // Re-evaluated each time the menu opens. Every command except Insert Table (and the
        // separators) is enabled only while editing with the cursor inside a table.
        table.DropDownOpening += (_, _) =>
        {
            var inTable = Editing && _edit.InTable();
            foreach (ToolStripItem item in table.DropDownItems)
                if (item != insertTable && item is not ToolStripSeparator)
                    item.Enabled = inTable;
        };
        menu.Items.Add(format);

        var view = new ToolStripMenuItem("&View");
        // These three items are kept in _modeMenuItems as well as being added to the View menu.
        _modeMenuItems.Add(Item("&Reading View", Keys.Control | Keys.D1, (_, _) => SetMode(ViewMode.Read)));
        _modeMenuItems.Add(Item("&Editor", Keys.Control | Keys.D2, (_, _) => SetMode(ViewMode.Edit)));
        _modeMenuItems.Add(Item("&Split View", Keys.Control | Keys.D3, (_, _) => SetMode(ViewMode.Split)));
        foreach (var item in _modeMenuItems)
            view.DropDownItems.Add(item);
        // Alternate switches between modes, unlike the three fixed-mode items above.
        view.DropDownItems.Add(Item("&Toggle Editing", Keys.Control | Keys.E,
            (_, _) => SetMode(ViewMode.Alternate)));
        view.DropDownItems.Add(new ToolStripSeparator());
        _sidebarMenuItem = Item("Show Side&bar", Keys.Control | Keys.Shift | Keys.L,
            (_, _) => ToggleSidebar());
        view.DropDownItems.Add(_sidebarMenuItem);
        // Oemtilde is the key that carries the backtick, so the shortcut is Ctrl+`.
        _terminalMenuItem = Item("Show &Terminal", Keys.Control | Keys.Oemtilde, OnToggleTerminalMenu);
        // Overrides the shortcut text the menu would otherwise derive from the Oemtilde key name.
        _terminalMenuItem.ShortcutKeyDisplayString = "Ctrl+`";
        view.DropDownItems.Add(_terminalMenuItem);
        _statusBarMenuItem = Item("Show Stat&us Bar", 0, (_, _) => ToggleStatusBar());
        view.DropDownItems.Add(_statusBarMenuItem);
        // The null-forgiving operator relies on _authorsMenuItem being assigned before BuildMenu
        // runs.
        view.DropDownItems.Add(_authorsMenuItem!);
        view.DropDownItems.Add(BuildAuthorshipMenu());
        // Pro-gated toggle that flips the stored setting. Its check mark is set when the View menu
        // opens.
        var lineNumsItem = ProItem("&Line Numbers", 0, () =>
        {
            AppSettings.ShowLineNumbers = !AppSettings.ShowLineNumbers;
        });
        view.DropDownItems.Add(lineNumsItem);
        // Check marks are read from settings each time the menu opens, so changes made by
        // shortcuts or elsewhere still show. The terminal item is disabled for the Free edition.
        view.DropDownOpening += (_, _) =>
        {
            _sidebarMenuItem.Checked = AppSettings.ShowSidebar;
            _terminalMenuItem!.Checked = AppSettings.ShowTerminal;
            _terminalMenuItem.Enabled = Edition.IsPro;
            _statusBarMenuItem!.Checked = AppSettings.ShowStatusBar;
            _authorsMenuItem!.Checked = AuthorshipTracking.IsTracking;
            lineNumsItem.Checked = AppSettings.ShowLineNumbers;
        };
        view.DropDownItems.Add(new ToolStripSeparator());
        // Navigation tasks are discarded so the handler returns immediately.
        _backMenuItem = Item("&Back", Keys.Alt | Keys.Left, (_, _) => _ = NavigateBackAsync());
        _forwardMenuItem = Item("&Forward", Keys.Alt | Keys.Right, (_, _) => _ = NavigateForwardAsync());
        view.DropDownItems.Add(_backMenuItem);
        view.DropDownItems.Add(_forwardMenuItem);
        view.DropDownItems.Add(new ToolStripSeparator());
        // Zoom changes in steps of 0.1; SetZoom(1.0) is 100%.
        view.DropDownItems.Add(Item("Zoom &In", Keys.Control | Keys.Oemplus, (_, _) => AdjustZoom(0.1)));
        view.DropDownItems.Add(Item("Zoom &Out", Keys.Control | Keys.OemMinus, (_, _) => AdjustZoom(-0.1)));
        view.DropDownItems.Add(Item("&Actual Size (100%)", Keys.Control | Keys.D0, (_, _) => SetZoom(1.0)));
        menu.Items.Add(view);

        var help = new ToolStripMenuItem("&Help");
        help.DropDownItems.Add(Item("Markdown Reader &User Guide", Keys.F1,
            (_, _) => SafeShellOpen(UserGuide.DocumentsGuidePath)));
        help.DropDownItems.Add(Item("&Collaborating with AI Agents",
            0, (_, _) => SafeShellOpen(CollaborationGuide.DocumentsGuidePath)));
        help.DropDownItems.Add(new ToolStripSeparator());
        // userRequested: true marks this check as started from the menu.
        help.DropDownItems.Add(Item("Check for &Updates…", 0, (_, _) => CheckForUpdatesAsync(userRequested: true)));
        // Created with an empty caption. The field keeps a reference so the text can be assigned
        // after construction.
        _licenseMenuItem = Item("", 0, (_, _) => _ = StartLicenseFlowAsync());
        help.DropDownItems.Add(_licenseMenuItem);
        _buyMenuItem = Item("&Buy Markdown Pro…", 0, (_, _) => UpgradePrompt.OpenLearnMore());
        help.DropDownItems.Add(_buyMenuItem);
        help.DropDownItems.Add(new ToolStripSeparator());
        _aboutMenuItem = Item("", 0,
            (_, _) => MessageBox.Show(this, AboutText, "About Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Information));
        help.DropDownItems.Add(_aboutMenuItem);
        menu.Items.Add(help);

        return menu;
    }

    /// <summary>
    /// A keys value of 0 (Keys.None) leaves the item with no shortcut; many callers pass 0 for that
    /// reason.
    /// </summary>
    private static ToolStripMenuItem Item(string text, Keys keys, EventHandler onClick)
    {
        var menuItem = new ToolStripMenuItem(text, null, onClick);
        if (keys != Keys.None)
            menuItem.ShortcutKeys = keys;
        return menuItem;
    }

    /// <summary>Like <see cref="Item"/>, but the command is gated to the Pro edition.</summary>
    private ToolStripMenuItem ProItem(string text, Keys keys, Action action) =>
        Item(text, keys, (_, _) => { if (RequirePro()) action(); });

    /// <summary>Async variant of <see cref="ProItem(string,Keys,Action)"/>.</summary>
    private ToolStripMenuItem ProItem(string text, Keys keys, Func<Task> action) =>
        Item(text, keys, async (_, _) => { if (RequirePro()) await action(); });

    /// <summary>
    /// Runs before the focused control handles the key. Returning true consumes the key, and
    /// anything unhandled goes to the base implementation.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+R reload, numeric-keypad zoom and Escape (closing the find bar) work regardless of focus.
        switch (keyData)
        {
            case Keys.Control | Keys.R:
                Reload();
                return true;
            // Keypad + and − and keypad 0 give the same zoom actions as the main-keyboard
            // shortcuts in the View menu.
            case Keys.Control | Keys.Add:
                AdjustZoom(0.1);
                return true;
            case Keys.Control | Keys.Subtract:
                AdjustZoom(-0.1);
                return true;
            case Keys.Control | Keys.NumPad0:
                SetZoom(1.0);
                return true;
            case Keys.Escape:
                // Escape is consumed only when the find bar is open. Otherwise it falls through to
                // the base handling.
                if (_findBarShown)
                {
                    HideFindBarAsync();
                    return true;
                }
                break;
        }

        if (EditorFocused)
        {
            // Tab / Shift+Tab step between table cells per the round-trip cell model. Every other
            // key, including Tab/Enter on non-table lines, goes to the editor's own bindings.
            switch (keyData)
            {
                // The when guards run the command while the case is being matched. A guard returns
                // true only if it handled the key. For example, Tab on a line outside a table
                // makes TableCommand return false, no label matches, and the base handles Tab
                // normally.
                case Keys.Tab when _edit.TableCommand(TableOp.NextCell):
                case Keys.Shift | Keys.Tab when _edit.TableCommand(TableOp.PrevCell):
                // Enter is consumed only when ContinueList reports that it continued a list.
                case Keys.Enter when _edit.ContinueList():
                    return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void OnOpen(object? sender, EventArgs e)
    {
        // The dialog is disposed at the end of the method.
        using var dialog = Program.MakeOpenDialog();
        // The folder of the current document is used as the starting folder only when a file is
        // open.
        if (_path is not null)
            dialog.InitialDirectory = BaseDir;
        // Every selected file is opened through _context.OpenWindow.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            foreach (var file in dialog.FileNames)
                _context.OpenWindow(file);
    }

    private void OnPrint(object? sender, EventArgs e)
    {
        // CoreWebView2 is null until WebView2 initialization completes, so printing waits for
        // _ready.
        if (_ready)
            _webView.CoreWebView2.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    }
}
