/*
 * Registers the window's named actions, installs their keyboard shortcuts, and builds the menu bar
 * model that points at those actions. BuildActions creates the actions and gathers accelerator and
 * target pairs in _shortcuts. InstallShortcuts then turns each pair into a capture-phase shortcut
 * that looks its action up in _actions by name at key time. BuildMenu lays out a static Gio menu
 * whose items name "win." actions. RefreshDynamicMenus refills the recent, template and license
 * sections in place, and SyncActionStates copies window state into toggle and enabled states.
 * SplitTarget parses "name::parameter" strings for both the shortcut path and the menu path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gdk;
using GLib;
using Gtk;

namespace MarkdownReader;

internal sealed partial class MainWindow
{
    // MARK: Actions

    private void BuildActions()
    {
        // File
        Action("new", Pro(() => _app.OpenWindow(null)), "<Control>n");
        Action("open", async () =>
        {
            // The dialog starts in the current document's folder only when a document is loaded;
            // otherwise null is passed. Each chosen path opens its own window, so cancelling or
            // choosing nothing opens none.
            var paths = await Dialogs.OpenMarkdownFilesAsync(Window, _path is not null ? BaseDir : null);
            foreach (var p in paths) _app.OpenWindow(p);
        }, "<Control>o");
        Action("open-folder", () => OpenFolderAsync(), "<Control><Shift>o");
        StringAction("open-recent", OpenRecent);
        // Clearing the settings list does not touch _recentMenu itself, so the menu refresh call
        // follows to let the menus catch up with the emptied list.
        Action("clear-recent", () => { AppSettings.ClearRecent(); _app.RefreshMenus(); });
        Action("reload", Reload, "F5", "<Control>r");
        Action("save", Pro(async () => await SaveAsync()), "<Control>s");
        Action("save-as", Pro(async () => await SaveAsAsync()), "<Control><Shift>s");
        Action("export-pdf", () => ExportPdfAsync(), "<Control><Shift>p");
        Action("export-branded-pdf", Pro(ExportBrandedPdfAsync));
        Action("export-html", Pro(ExportHtmlAsync));
        Action("export-word", Pro(ExportWordAsync));
        Action("email-formatted", Pro(EmailFormattedAsync));
        Action("email-pdf", Pro(EmailPdfAsync));
        Action("print", Print, "<Control>p");
        Action("settings", () => SettingsWindow.ShowShared(Window), "<Control>comma");
        Action("close", () => CloseAsync(), "<Control>w");
        Action("quit", _app.QuitAll, "<Control>q");

        // The string parameter is the target set in RefreshDynamicMenus, such as "builtin:" plus a
        // name or "file:" plus a path. The Pro wrapper is built inside the lambda on each
        // activation, so it captures that activation's name.
        StringAction("new-from-template", (string name) => Pro(() => NewFromTemplate(name))());
        Action("save-as-template", Pro(SaveAsTemplateAsync));
        Action("open-templates-folder", Pro(OpenTemplatesFolder));

        // Edit
        Action("undo", () => EditCommand("undo"));
        Action("redo", () => EditCommand("redo"));
        Action("cut", () => EditCommand("cut"));
        Action("copy", () => EditCommand("copy"));
        Action("paste", () => EditCommand("paste"));
        Action("select-all", () => EditCommand("select-all"));
        Action("stylized-copy", () => CopyStylizedAsync(), "<Control><Shift>c");
        Action("find", () => ShowFindBar(null, false), "<Control>f");
        Action("replace", Pro(() => ShowFindBar(null, true)), "<Control>h");
        Action("find-next", () => FindStepAsync(1), "F3", "<Control>g");
        Action("find-previous", () => FindStepAsync(-1), "<Shift>F3", "<Control><Shift>g");

        // Format
        FormatAction("bold", e => e.ToggleInline("**", "bold text"), "<Control>b");
        FormatAction("italic", e => e.ToggleInline("_", "italic text"), "<Control>i");
        FormatAction("strikethrough", e => e.ToggleInline("~~", "text"), "<Control><Shift>x");
        FormatAction("inline-code", e => e.ToggleInline("`", "code"));
        FormatAction("link", e => e.InsertLink(), "<Control>k");
        // Level 0 becomes the "paragraph" action and levels 1 to 4 become "heading-1" to
        // "heading-4", matching the names used in the Format menu.
        for (int level = 0; level <= 4; level++)
        {
            // The loop variable is copied because a C# for-loop variable is shared by all
            // iterations. Without the copy, every lambda would see its final value of 5.
            int heading = level;
            FormatAction(level == 0 ? "paragraph" : $"heading-{level}", e => e.SetHeading(heading));
        }
        // With Shift held the key arrives as the shifted symbol, which is what GTK matches.
        FormatAction("bulleted-list", e => e.ToggleLineStyle(LineStyle.Bullet), "<Control><Shift>8", "<Control>asterisk");
        FormatAction("numbered-list", e => e.ToggleLineStyle(LineStyle.Numbered), "<Control><Shift>7", "<Control>ampersand");
        FormatAction("task-list", e => e.ToggleLineStyle(LineStyle.Task), "<Control><Shift>9", "<Control>parenleft");
        FormatAction("quote", e => e.ToggleLineStyle(LineStyle.Quote));
        FormatAction("code-block", e => e.InsertCodeBlock());
        FormatAction("rule", e => e.InsertRule());
        Action("insert-image", () => InsertImageAsync(), "<Control><Shift>i");
        Action("insert-table", () => InsertTableAsync());
        // Each pair registers one table action, whose name must match a "table-…" name used in the
        // Table submenu of BuildMenu.
        foreach (var (name, op) in TableCommands)
            Action(name, () => Table(op));

        // View
        var mode = Gio.SimpleAction.NewStateful("mode", VariantType.New("s"), Variant.NewString("read"));
        mode.OnActivate += (_, e) =>
        {
            var p = e.Parameter?.GetString(out var _);
            // Any other parameter, including a missing one, falls back to Read.
            SetViewMode(p == "edit" ? ViewMode.Edit : p == "split" ? ViewMode.Split : ViewMode.Read);
        };
        Add(mode);
        // These "name::parameter" targets are split by SplitTarget inside InstallShortcuts, so
        // Ctrl+2 activates "mode" with the string "edit".
        _shortcuts.Add(("<Control>1", "mode::read"));
        _shortcuts.Add(("<Control>2", "mode::edit"));
        _shortcuts.Add(("<Control>3", "mode::split"));
        // Leaving editing always goes to Read. Entering it casts LastEditMode clamped into 1..2 to
        // ViewMode, so a stored 0 becomes 1 and a stored 5 becomes 2.
        Action("toggle-editing", () => SetViewMode(Editing ? ViewMode.Read : (ViewMode)Math.Clamp(AppSettings.LastEditMode, 1, 2)), "<Control>e");
        Toggle("sidebar", ToggleSidebar, "<Control><Shift>l");
        Toggle("terminal", ToggleTerminal, "<Control>grave");
        Toggle("status-bar", ToggleStatusBar);
        Toggle("line-numbers", Pro(() => AppSettings.ShowLineNumbers = !AppSettings.ShowLineNumbers));
        Toggle("authorship", Pro(ToggleShowAuthorship), "<Control><Alt>a");
        Toggle("track-authorship", Pro(() => AppSettings.TrackAuthorship = !AppSettings.TrackAuthorship));
        Action("clear-authorship", Pro(ClearAuthorshipHistoryAsync));
        Action("back", () => GoBackAsync(), "<Alt>Left");
        Action("forward", () => GoForwardAsync(), "<Alt>Right");
        // Each press moves the zoom by 0.1. Several key names are bound so that the main-row keys
        // and the keypad keys reach the same action.
        Action("zoom-in", () => AdjustZoom(0.1), "<Control>plus", "<Control>equal", "<Control>KP_Add");
        Action("zoom-out", () => AdjustZoom(-0.1), "<Control>minus", "<Control>KP_Subtract");
        Action("zoom-reset", () => SetZoom(1.0), "<Control>0", "<Control>KP_0");

        // Help
        Action("user-guide", () => _app.OpenGuide(), "F1");
        Action("agents-guide", () => _app.OpenGuide("terminal-and-ai-agents"));
        Action("check-updates", () => _app.CheckForUpdatesAsync(Window));
        Action("license", () => LicenseWindow.ShowShared(Window));
        Action("buy", UpgradePrompt.OpenLearnMore);
        Action("about", () => AboutApp.Show(Window));

        // Must run last: the controller reads _shortcuts only while it is being installed, so
        // pairs added after this call get no shortcut.
        InstallShortcuts();
    }

    private void InstallShortcuts()
    {
        // Local scope with the capture phase lets the window see key presses before the focused
        // child, so these shortcuts take precedence over bindings inside the editor or web view.
        var controller = ShortcutController.New();
        controller.SetScope(ShortcutScope.Local);
        controller.SetPropagationPhase(PropagationPhase.Capture);
        foreach (var (accel, target) in _shortcuts)
        {
            var trigger = ShortcutTrigger.ParseString(accel);
            // Accelerator strings that GTK cannot parse are skipped without any error.
            if (trigger is null) continue;
            var (name, parameter) = SplitTarget(target);
            var action = CallbackAction.New((_, _) =>
            {
                // Returning false lets the key continue to other handlers. This happens while a
                // dialog is visible, while the terminal has focus (except for the terminal toggle,
                // so it can still be hidden), and when the action is missing or disabled.
                if (Window.GetVisibleDialog() is not null) return false;
                if (TerminalFocused && name != "terminal") return false;
                if (!_actions.TryGetValue(name, out var a) || !a.GetEnabled()) return false;
                // The parameter goes as a string variant, so "mode::split" activates "mode" with
                // "split". Targets without "::" activate with no parameter.
                a.Activate(parameter is null ? null : Variant.NewString(parameter));
                return true;
            });
            controller.AddShortcut(Shortcut.New(trigger, action));
        }
        Window.AddController(controller);
    }

    private static (string Name, string? Parameter) SplitTarget(string target)
    {
        // Ordinal search for the first "::". For example "mode::read" gives ("mode", "read"), and
        // "save" gives ("save", null).
        int i = target.IndexOf("::", StringComparison.Ordinal);
        return i < 0 ? (target, null) : (target[..i], target[(i + 2)..]);
    }

    private void EditCommand(string command)
    {
        // When focus sits in the menu bar, the command is aimed at _paneFocus instead, so choosing
        // Copy from the menu acts on the pane rather than on the menu itself.
        var focus = Window.GetFocus();
        if (focus is not null && IsInside(focus, _menuBar)) focus = _paneFocus;
        // The editor handles commands itself only while Editing is true. Otherwise an
        // editor-focused command falls through to the later branches.
        if (focus is not null && IsInside(focus, _editor.View) && Editing)
        {
            switch (command)
            {
                case "undo": _editor.Buffer.Undo(); break;
                case "redo": _editor.Buffer.Redo(); break;
                case "paste": PasteIntoEditorAsync(); break;
                default: _editor.View.ActivateAction(command == "select-all" ? "selection.select-all" : "clipboard." + command, null); break;
            }
            return;
        }
        // The terminal takes only copy and paste. Other commands do nothing while it is focused.
        if (focus is not null && _termLoaded && IsInside(focus, _termView))
        {
            if (command == "copy" || command == "paste")
                _termView.ExecuteEditingCommand(command == "copy" ? "Copy" : "Paste");
            return;
        }
        // Any other focused widget outside the web view, such as a text entry, gets the standard
        // GTK text, selection and clipboard action names.
        if (focus is not null && !IsInside(focus, _webView)) // entries etc.
        {
            var action = command == "undo" ? "text.undo"
                : command == "redo" ? "text.redo"
                : command == "select-all" ? "selection.select-all"
                : "clipboard." + command;
            focus.ActivateAction(action, null);
            return;
        }
        // Web view: native copy carries formatting.
        switch (command)
        {
            case "copy": CopyPlainAsync(); break;
            case "select-all": SelectAllInPreviewAsync(); break;
        }
    }

    /// <summary>
    /// True when the widget is the ancestor itself, found by comparing native handles, or sits
    /// anywhere below it.
    /// </summary>
    private static bool IsInside(Widget widget, Widget ancestor)
        => widget.Handle.DangerousGetHandle() == ancestor.Handle.DangerousGetHandle()
           || widget.IsAncestor(ancestor);

    // MARK: Menus

    private Gio.MenuModel BuildMenu()
    {
        // Underscores in the top-level labels mark mnemonic letters, for example "F_ormat" uses O.
        var menu = Gio.Menu.New();

        var file = Gio.Menu.New();
        // The accelerators here only set each item's displayed "accel" attribute. Key handling is
        // done separately by InstallShortcuts, so these strings are kept in step with BuildActions
        // by hand.
        file.AppendSection(null, Section(("New", "new", "<Control>n")));
        file.AppendSubmenu("New from Template", _templatesMenu);
        file.AppendSection(null, Section(("Open…", "open", "<Control>o"), ("Open Folder…", "open-folder", "<Control><Shift>o")));
        file.AppendSubmenu("Open Recent", _recentMenu);
        file.AppendSection(null, Section(("Reload", "reload", "F5")));
        file.AppendSection(null, Section(("Save", "save", "<Control>s"), ("Save As…", "save-as", "<Control><Shift>s")));
        // The Email submenu and Print are appended to the export section so that all of them
        // appear in one group.
        var export = Section(("Export as PDF…", "export-pdf", "<Control><Shift>p"), ("Export Branded PDF…", "export-branded-pdf", null), ("Export as HTML…", "export-html", null), ("Export as Word (.docx)…", "export-word", null));
        var email = Section(("Email as Formatted Text", "email-formatted", null), ("Email as PDF Attachment", "email-pdf", null));
        export.AppendSubmenu("Email", email);
        export.AppendItem(Item("Print…", "print", "<Control>p"));
        file.AppendSection(null, export);
        file.AppendSection(null, Section(("Settings…", "settings", "<Control>comma")));
        file.AppendSection(null, Section(("Close", "close", "<Control>w"), ("Quit", "quit", "<Control>q")));
        menu.AppendSubmenu("_File", file);

        var edit = Gio.Menu.New();
        edit.AppendSection(null, Section(("Undo", "undo", "<Control>z"), ("Redo", "redo", "<Control><Shift>z")));
        edit.AppendSection(null, Section(("Cut", "cut", "<Control>x"), ("Copy", "copy", "<Control>c"),
            ("Stylized Copy", "stylized-copy", "<Control><Shift>c"), ("Paste", "paste", "<Control>v")));
        edit.AppendSection(null, Section(("Select All", "select-all", "<Control>a")));
        edit.AppendSection(null, Section(("Find…", "find", "<Control>f"), ("Find and Replace…", "replace", "<Control>h"), ("Find Next", "find-next", "<Control>g"), ("Find Previous", "find-previous", "<Control><Shift>g")));
        menu.AppendSubmenu("_Edit", edit);

        var format = Gio.Menu.New();
        format.AppendSection(null, Section(("Bold", "bold", "<Control>b"), ("Italic", "italic", "<Control>i"), ("Strikethrough", "strikethrough", "<Control><Shift>x"), ("Inline Code", "inline-code", null), ("Link…", "link", "<Control>k")));
        format.AppendSection(null, Section(("Paragraph", "paragraph", null), ("Heading 1", "heading-1", null), ("Heading 2", "heading-2", null), ("Heading 3", "heading-3", null), ("Heading 4", "heading-4", null)));
        format.AppendSection(null, Section(("Bulleted List", "bulleted-list", "<Control><Shift>8"), ("Numbered List", "numbered-list", "<Control><Shift>7"), ("Task List", "task-list", "<Control><Shift>9"), ("Quote", "quote", null), ("Code Block", "code-block", null), ("Horizontal Rule", "rule", null)));
        var media = Section(("Insert Image…", "insert-image", "<Control><Shift>i"));
        var table = Gio.Menu.New();
        table.AppendSection(null, Section(("Insert Table…", "insert-table", null)));
        table.AppendSection(null, Section(("Add Row Above", "table-row-above", null), ("Add Row Below", "table-row-below", null), ("Delete Row", "table-delete-row", null)));
        table.AppendSection(null, Section(("Add Column Left", "table-col-left", null), ("Add Column Right", "table-col-right", null), ("Delete Column", "table-delete-col", null)));
        table.AppendSection(null, Section(("Align Column Left", "table-align-left", null), ("Align Column Center", "table-align-center", null), ("Align Column Right", "table-align-right", null)));
        table.AppendSection(null, Section(("Tidy Table", "table-tidy", null)));
        media.AppendSubmenu("Table", table);
        format.AppendSection(null, media);
        menu.AppendSubmenu("F_ormat", format);

        var view = Gio.Menu.New();
        var edits = Gio.Menu.New();
        // These items share the stateful "mode" action with different string targets, so GTK shows
        // them as a radio group following its state.
        edits.AppendItem(Item("Reading View", "mode::read", "<Control>1"));
        edits.AppendItem(Item("Editor", "mode::edit", "<Control>2"));
        edits.AppendItem(Item("Split View", "mode::split", "<Control>3"));
        edits.AppendItem(Item("Toggle Editing", "toggle-editing", "<Control>e"));
        view.AppendSection(null, edits);
        // Items bound to boolean stateful actions show check marks, whose states are set by
        // SyncActionStates.
        var panes = Section(("Show Sidebar", "sidebar", "<Control><Shift>l"),
            ("Show Terminal", "terminal", "<Control>grave"), ("Show Status Bar", "status-bar", null),
            ("Show Authorship", "authorship", "<Control><Alt>a"), ("Line Numbers", "line-numbers", null));
        var authorship = Gio.Menu.New();
        authorship.AppendSection(null, Section(("Track Authorship (Who Wrote What)", "track-authorship", null)));
        authorship.AppendSection(null, Section(("Clear Authorship History…", "clear-authorship", null)));
        panes.AppendSubmenu("Authorship", authorship);
        view.AppendSection(null, panes);
        view.AppendSection(null, Section(("Back", "back", "<Alt>Left"), ("Forward", "forward", "<Alt>Right")));
        view.AppendSection(null, Section(("Zoom In", "zoom-in", "<Control>plus"), ("Zoom Out", "zoom-out", "<Control>minus"), ("Actual Size (100%)", "zoom-reset", "<Control>0")));
        menu.AppendSubmenu("_View", view);

        var help = Gio.Menu.New();
        help.AppendSection(null, Section(("Markdown Reader User Guide", "user-guide", "F1"), ("Collaborating with AI Agents", "agents-guide", null)));
        help.AppendSection(null, Section(("Check for Updates…", "check-updates", null)));
        // This section is shared and filled by RefreshDynamicMenus. It stays empty until that
        // method runs.
        help.AppendSection(null, _helpLicenseSection);
        help.AppendSection(null, Section(("About", "about", null)));
        menu.AppendSubmenu("_Help", help);

        return menu;
    }

    /// <summary>
    /// A target like "mode::read" becomes action "win.mode" with the string target "read". A plain
    /// name such as "save" uses SetDetailedAction("win.save"). A null accel adds no attribute.
    /// </summary>
    private static Gio.MenuItem Item(string label, string action, string? accel)
    {
        var (name, parameter) = SplitTarget(action);
        var item = Gio.MenuItem.New(label, null);
        if (parameter is not null)
            item.SetActionAndTargetValue("win." + name, Variant.NewString(parameter));
        else
            item.SetDetailedAction("win." + name);
        if (accel is not null)
            item.SetAttributeValue("accel", Variant.NewString(accel));
        return item;
    }

    /// <summary>
    /// Builds one unlabelled menu holding the given items in order, for use as a section.
    /// </summary>
    private static Gio.Menu Section(params (string Label, string Action, string? Accel)[] items)
    {
        var section = Gio.Menu.New();
        foreach (var (label, action, accel) in items)
            section.AppendItem(Item(label, action, accel));
        return section;
    }

    /// <summary>Rebuild the dynamic menu content (recents, templates).</summary>
    public void RefreshDynamicMenus()
    {
        // Recent files, shown as file name plus containing folder.
        _recentMenu.RemoveAll();
        // The Open Recent submenu is emptied and rebuilt from the settings list on every call, so
        // repeated calls do not duplicate entries.
        var recents = AppSettings.RecentFiles;
        var recentSection = Gio.Menu.New();
        foreach (var recent in recents)
        {
            var folder = Path.GetFileName(Path.GetDirectoryName(recent)) ?? "";
            var label = Path.GetFileName(recent) + (folder.Length > 0 ? "  —  " + folder : "");
            var item = Gio.MenuItem.New(label.Replace("_", "__"), null); // underscore escaping
            // The full path is the target, so open-recent receives the exact stored path and not
            // the display label.
            item.SetActionAndTargetValue("win.open-recent", Variant.NewString(recent));
            recentSection.AppendItem(item);
        }
        if (recents.Count == 0)
            recentSection.AppendItem(Gio.MenuItem.New("No Recent Documents", "win.none"));
        _recentMenu.AppendSection(null, recentSection);
        _recentMenu.AppendSection(null, Section(("Clear Menu", "clear-recent", null)));
        // The indexer throws if "clear-recent" is absent, so BuildActions must have run before
        // this method. Clear Menu is enabled only when the list has entries.
        _actions["clear-recent"].SetEnabled(recents.Count > 0);

        // Templates.
        _templatesMenu.RemoveAll();
        var builtin = Gio.Menu.New();
        foreach (var (name, _) in Templates.BuiltIn)
        {
            var item = Gio.MenuItem.New(name, null);
            // The "builtin:" prefix here and "file:" below let the new-from-template handler tell
            // the two template sources apart.
            item.SetActionAndTargetValue("win.new-from-template", Variant.NewString("builtin:" + name));
            builtin.AppendItem(item);
        }
        _templatesMenu.AppendSection(null, builtin);
        var user = Templates.UserTemplates();
        // The custom section is added only when at least one user template exists, so an empty
        // group never appears.
        if (user.Count > 0)
        {
            var custom = Gio.Menu.New();
            foreach (var (name, file) in user)
            {
                var item = Gio.MenuItem.New(name.Replace("_", "__"), null); // underscore escaping
                item.SetActionAndTargetValue("win.new-from-template", Variant.NewString("file:" + file));
                custom.AppendItem(item);
            }
            _templatesMenu.AppendSection(null, custom);
        }
        // Save and folder commands always come last, after the built-in and any user templates.
        _templatesMenu.AppendSection(null, Section(
            ("Save as Template…", "save-as-template", null),
            ("Open Templates Folder", "open-templates-folder", null)));

        // Help → License (edition-dependent).
        _helpLicenseSection.RemoveAll();
        var pro = Edition.IsPro;
        _helpLicenseSection.AppendItem(Item(pro ? "Markdown Pro License…" : "Upgrade to Markdown Pro…", "license", null));
        // The Buy item appears only when there is no license, this is not a developer build, and
        // purchasing is reported open.
        if (Edition.License is null && !Edition.DeveloperBuild && LemonSqueezy.PurchasingOpen)
            _helpLicenseSection.AppendItem(Item("Buy Markdown Pro…", "buy", null));
    }

    private void SyncActionStates()
    {
        // The local Set skips names missing from _actions, unlike the indexer lines below, which
        // throw if the action is absent.
        void Set(string name, bool on) { if (_actions.TryGetValue(name, out var a)) a.SetState(Variant.NewBoolean(on)); }
        Set("sidebar", SidebarShown);
        Set("terminal", TerminalVisible);
        Set("status-bar", AppSettings.ShowStatusBar);
        Set("line-numbers", AppSettings.ShowLineNumbers);
        Set("authorship", ShowsAuthorship);
        // Non-Pro editions always show tracking as off, even when the setting itself is on.
        Set("track-authorship", Edition.IsPro && AppSettings.TrackAuthorship);
        _actions["toggle-editing"].SetEnabled(!IsBundled);
        // The state string uses the same values the mode items target, so the matching radio item
        // is shown selected.
        _actions["mode"].SetState(Variant.NewString(_mode == ViewMode.Edit ? "edit" : _mode == ViewMode.Split ? "split" : "read"));
        // Back and Forward are enabled only while their history stacks hold at least one entry.
        _actions["back"].SetEnabled(_back.Count > 0);
        _actions["forward"].SetEnabled(_forward.Count > 0);
    }

    /// <summary>True for the Pro edition; otherwise shows the upgrade prompt
    /// and reports whether the edition was unlocked there.</summary>
    private async Task<bool> RequireProAsync()
    {
        // Checked a second time after the prompt, because the prompt itself may unlock the Pro
        // edition.
        if (Edition.IsPro) return true;
        await UpgradePrompt.ShowAsync(Window);
        return Edition.IsPro;
    }
}
