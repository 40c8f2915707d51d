/*
 * Builds and runs the window's sidebar, with its Outline, Files and Search tabs, along with the
 * status bar, the template commands and a few terminal helpers. The sidebar's visibility, width
 * and tab are kept in AppSettings. ToggleSidebar starts a slide, and SidebarSlid ends it when the
 * revealer reports child-revealed; while _sidebarSliding is set, the split's position changes are
 * not saved as widths. The Files tab scans the folder off the UI thread into _folderFiles, and
 * ShowFileRows builds rows from that list and _expandedDirs; a FileSystemWatcher marks the tree
 * stale through a delayed timer. Scans and searches each get a new cancellation source, and only
 * the newest run's result is shown.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace MarkdownReader;

/// The app window.
internal sealed partial class MainWindow
{
    /// The tour page's buttons: start the trial, or enter a key.
    private async void ProTourAction(string action)
    {
        // Actions arrive as strings from the tour page; any action other than "trial" or "key"
        // only rings the bell.
        switch (action)
        {
            case "trial":
                // A Pro edition goes to the license window. Otherwise a trial starts if one is
                // still allowed, and if not, the upgrade prompt is shown.
                if (Edition.IsPro)
                    LicenseWindow.ShowShared(Window);
                else if (Edition.CanStartTrial)
                    await UpgradePrompt.StartTrialAsync(Window);
                else
                    await UpgradePrompt.ShowAsync(Window);
                break;
            case "key": LicenseWindow.ShowShared(Window); break;
            default: Window.ErrorBell(); break;
        }
    }

    /// Edition changed (license saved or removed / trial started or expired).
    private void OnEditionChanged()
    {
        // Leaving Pro switches edit mode back to read mode and ends and hides the terminal. This
        // runs before the title, toolbar and menus are redrawn, so they show the new state.
        if (!Edition.IsPro)
        {
            if (Editing) SetViewMode(ViewMode.Read);
            EndTerminalSession();
            HideTerminal();
        }
        SyncAuthorshipTracking();
        UpdateTitle();
        UpdateToolbar();
        RefreshDynamicMenus();
    }

    /// Tab buttons over a stack of the Outline, Files and Search tabs, inside a sliding revealer.
    private void BuildSidebar()
    {
        _sidebar.AddCssClass("mdr-sidebar");
        // The -1 keeps the natural height. SidebarSlid puts this minimum width back after each
        // slide.
        _sidebar.SetSizeRequest(MinSidebarWidth, -1);
        var tabs = Gtk.Box.New(Gtk.Orientation.Horizontal, 0);
        tabs.AddCssClass("linked");
        tabs.SetHalign(Gtk.Align.Center);
        tabs.SetMarginTop(6);
        tabs.SetMarginBottom(6);
        string[] titles = ["Outline", "Files", "Search"];
        // All three toggle buttons join the first button's group, so activating one deactivates
        // the others.
        for (int i = 0; i < 3; i++)
        {
            // Each handler captures its own copy of the index, not the shared loop variable.
            int tab = i;
            var button = Gtk.ToggleButton.NewWithLabel(titles[i]);
            if (i > 0) button.SetGroup(_tabButtons[0]);
            button.OnToggled += (_, _) =>
            {
                // SelectSidebarTab sets _syncingToolbar while it activates a button itself. Only a
                // user's click gets through here, and only that stores the tab.
                if (button.GetActive() && !_syncingToolbar) SelectSidebarTab(tab, remember: true);
            };
            _tabButtons[i] = button;
            tabs.Append(button);
        }
        _sidebar.Append(tabs);

        _outlineList.SetSelectionMode(Gtk.SelectionMode.None);
        // The row index equals the position in _outline, because UpdateOutline appends one label
        // per item, in order.
        _outlineList.OnRowActivated += (_, e) => GoToHeading(e.Row.GetIndex());
        _outlineScroll.SetChild(_outlineList);
        _outlineScroll.SetVexpand(true);
        // Stack pages are named from TabNames, which uses the same index as _tabButtons and
        // _sidebarTab (0 Outline, 1 Files, 2 Search).
        _sidebarStack.AddNamed(_outlineScroll, TabNames[0]);

        var filesTab = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        _folderLabel.AddCssClass("mdr-dim");
        _folderLabel.SetXalign(0);
        _folderLabel.SetEllipsize(Pango.EllipsizeMode.Middle);
        // A one-character maximum width, together with ellipsizing, lets the label shrink to the
        // sidebar's width instead of widening the sidebar.
        _folderLabel.SetMaxWidthChars(1);
        _folderLabel.SetMarginStart(10);
        _folderLabel.SetMarginEnd(10);
        _folderLabel.SetMarginBottom(4);
        filesTab.Append(_folderLabel);
        _fileList.SetSelectionMode(Gtk.SelectionMode.Single);
        _fileList.OnRowActivated += (_, e) => OnFileRowActivated(e.Row.GetIndex());
        var fileScroll = Gtk.ScrolledWindow.New();
        fileScroll.SetChild(_fileList);
        fileScroll.SetVexpand(true);
        filesTab.Append(fileScroll);
        _sidebarStack.AddNamed(filesTab, TabNames[1]);

        var searchTab = Gtk.Box.New(Gtk.Orientation.Vertical, 4);
        _searchBox.SetPlaceholderText("Search Markdown files in the folder");
        _searchBox.SetMarginStart(6);
        _searchBox.SetMarginEnd(6);
        // Typing and pressing Enter both rerun the search, and each run cancels the one before it.
        _searchBox.OnSearchChanged += (_, _) => RunSidebarSearch();
        _searchBox.OnActivate += (_, _) => RunSidebarSearch();
        searchTab.Append(_searchBox);
        _searchResults.SetSelectionMode(Gtk.SelectionMode.None);
        _searchResults.OnRowActivated += (_, e) => OpenSearchHit(e.Row.GetIndex());
        var resultScroll = Gtk.ScrolledWindow.New();
        resultScroll.SetChild(_searchResults);
        resultScroll.SetVexpand(true);
        searchTab.Append(resultScroll);
        _searchStatus.AddCssClass("mdr-dim");
        _searchStatus.SetXalign(0);
        _searchStatus.SetEllipsize(Pango.EllipsizeMode.End);
        _searchStatus.SetMaxWidthChars(1);
        _searchStatus.SetMarginStart(8);
        _searchStatus.SetMarginBottom(4);
        searchTab.Append(_searchStatus);
        _sidebarStack.AddNamed(searchTab, TabNames[2]);

        _sidebarStack.SetVexpand(true);
        _sidebar.Append(_sidebarStack);
        _sidebarRevealer.SetChild(_sidebar);
        _sidebarRevealer.SetTransitionType(Gtk.RevealerTransitionType.SlideRight);
        _sidebarRevealer.SetTransitionDuration(180);
        // child-revealed changes once the revealer's slide finishes, so this is where a slide
        // ends.
        _sidebarRevealer.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "child-revealed") SidebarSlid();
        };
        _outer.SetStartChild(_sidebarRevealer);
        // The sidebar keeps its width when the window is resized, and neither pane can be dragged
        // below its requested size.
        _outer.SetResizeStartChild(false);
        _outer.SetShrinkStartChild(false);
        _outer.SetShrinkEndChild(false);
        _outer.OnNotify += (_, e) =>
        {
            // Remember a width the user dragged to, not one passed through while sliding.
            if (e.Pspec.GetName() == "position" && _sidebarLaidOut && !_sidebarSliding && SidebarShown)
                AppSettings.SidebarWidth = Math.Max(140, _outer.GetPosition());
        };
    }

    private bool SidebarShown => _sidebarRevealer.GetRevealChild();
    /// <summary>
    /// The stored width is clamped to 140–600 pixels: a stored 900 gives 600, and a stored 50 gives
    /// 140.
    /// </summary>
    private static int SidebarWidth => Math.Clamp(AppSettings.SidebarWidth, 140, 600);

    /// Restore the remembered split and tab and finish the sidebar's (non-animated) layout.
    private void LayoutSidebar()
    {
        // The position is set before the reveal, and visibility matches the setting. A hidden
        // sidebar therefore takes no space at startup, and nothing slides.
        _outer.SetPosition(SidebarWidth);
        _sidebarRevealer.SetVisible(AppSettings.SidebarVisible);
        _sidebarRevealer.SetRevealChild(AppSettings.SidebarVisible);
        // The clamp protects against a stored tab outside 0–2. remember: false avoids rewriting
        // the setting and stops focus jumping to the search box at startup.
        SelectSidebarTab(Math.Clamp(AppSettings.SidebarTab, 0, 2), remember: false);
        // Position changes are saved as sidebar widths only after this point.
        _sidebarLaidOut = true;
    }

    /// Reveal or conceal the sidebar with a slide; its width is remembered only once layout
    /// is settled and it is actually revealed.
    private void ToggleSidebar()
    {
        bool show = !SidebarShown;
        _sidebarSliding = true;
        // The sidebar's width is fixed during the slide so its contents don't reflow. Showing uses
        // the remembered width; hiding uses the current split position, but never less than
        // MinSidebarWidth.
        _sidebar.SetSizeRequest(
            show ? SidebarWidth : Math.Max(MinSidebarWidth, _outer.GetPosition()), -1);
        // Setting the position to -1 unsets it, so the split follows the revealer's changing size
        // as it animates.
        _outer.SetPosition(-1);
        // A concealed sidebar was hidden by SidebarSlid, so it has to be visible again before it
        // can slide in.
        _sidebarRevealer.SetVisible(true);
        _sidebarRevealer.SetRevealChild(show);
        // The setting is saved at once, not when the slide ends.
        AppSettings.SidebarVisible = show;
        if (show) EnsureSidebarContent();
        UpdateToolbar();
    }

    /// After the slide: hide a concealed sidebar and restore the split.
    private void SidebarSlid()
    {
        // Reveals that are not animated, such as the one in LayoutSidebar, never set
        // _sidebarSliding, so they are ignored here.
        if (!_sidebarSliding) return;
        _sidebar.SetSizeRequest(MinSidebarWidth, -1);
        // A concealed revealer is hidden so that it takes no space in the split.
        if (!_sidebarRevealer.GetChildRevealed()) _sidebarRevealer.SetVisible(false);
        // This puts back the remembered split that ToggleSidebar unset.
        _outer.SetPosition(SidebarWidth);
        // The paned keeps a sidebar revealed in the same frame empty until it lays out again.
        if (_sidebarRevealer.GetChildRevealed())
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { _outer.QueueResize(); return false; });
        // The flag is cleared last. Otherwise the SetPosition above would reach the position
        // handler and be saved as a dragged width.
        _sidebarSliding = false;
    }

    /// Show a tab, revealing the sidebar if needed.
    private void ShowSidebar(int tab)
    {
        if (!SidebarShown) ToggleSidebar();
        SelectSidebarTab(tab, remember: true);
    }

    private void SelectSidebarTab(int tab, bool remember = true)
    {
        // The tab is recorded before anything else so that EnsureSidebarContent below sees the new
        // tab.
        _sidebarTab = tab;
        _sidebarStack.SetVisibleChildName(TabNames[tab]);
        _syncingToolbar = true;
        // SetActive fires OnToggled; the flag stops that handler from calling back in here. The
        // finally block makes sure the flag is cleared even if SetActive throws.
        try { _tabButtons[tab].SetActive(true); }
        finally { _syncingToolbar = false; }
        if (remember)
        {
            AppSettings.SidebarTab = tab;
            // Only the user's choice of the Search tab takes keyboard focus; a restored tab does
            // not.
            if (tab == 2) _searchBox.GrabFocus();
        }
        // Switching to the Files tab may start the scan that was put off earlier.
        EnsureSidebarContent();
    }

    /// The file tree is filled only while the sidebar is open on its tab.
    private void EnsureSidebarContent()
    {
        // All three conditions must hold. If any fails, _treeStale stays set, and the scan waits
        // until the Files tab is shown.
        if (_treeStale && SidebarShown && _sidebarTab == 1) RefreshFileTree();
    }

    private void DisposeSidebar()
    {
        // Cancels any scan or search still running. Their continuations also check _closed before
        // touching widgets.
        _folderWatcher?.Dispose();
        _scanCts?.Cancel();
        _searchCts?.Cancel();
        _folderTimer?.Stop();
    }

    /// Rebuild the outline tab; rows of one level indent uniformly.
    private void UpdateOutline(List<OutlineItem> items)
    {
        // An equal list of items leaves the rows alone, so the labels and scroll position stay as
        // they are.
        if (items.SequenceEqual(_outline)) return;
        _outline = items;
        // Clears the cached map of source lines; OutlineSourceLines rebuilds it on its next read.
        _outlineLines = null;
        // The shallowest level gets a 10 px margin and each deeper level adds 12 px. For example,
        // levels 2, 3 and 4 give 10, 22 and 34 px.
        int shallow = items.Count > 0 ? items.Min(i => i.Level) : 1;
        var adjustment = _outlineScroll.GetVadjustment();
        // The scroll position is read before the rows are removed.
        double top = adjustment.GetValue();
        _outlineList.RemoveAll();
        _outlineLabels.Clear();
        foreach (var item in items)
        {
            var label = Gtk.Label.New(item.Text);
            label.SetXalign(0);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.SetTooltipText(item.Text);
            label.SetMarginStart(10 + 12 * (item.Level - shallow));
            label.AddCssClass("mdr-outline-row");
            // The active heading keeps its highlight across a rebuild.
            if (item.Id == _activeHeading) label.AddCssClass("mdr-outline-active");
            _outlineList.Append(label);
            _outlineLabels.Add(label);
        }
        // Rebuilding the list scrolls it back to the top; the new labels take a frame to
        // lay out, so restore the previous scroll position once they have.
        GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_LOW, () => { adjustment.SetValue(top); return false; });
    }

    private void SetActiveHeading(string? id)
    {
        if (id == _activeHeading) return;
        _activeHeading = id;
        int active = -1;
        // Both bounds are checked, so the loop never indexes past either list. If two headings
        // share an id, each one is marked and the last is scrolled to.
        for (int i = 0; i < _outline.Count && i < _outlineLabels.Count; i++)
        {
            if (_outline[i].Id == id)
            {
                _outlineLabels[i].AddCssClass("mdr-outline-active");
                active = i;
            }
            else
            {
                _outlineLabels[i].RemoveCssClass("mdr-outline-active");
            }
        }
        // A row that has not been laid out yet has no bounds, and then no scrolling happens.
        if (active < 0 || _outlineList.GetRowAtIndex(active) is not { } row) return;
        if (!row.ComputeBounds(_outlineList, out var bounds)) return;
        var adjustment = _outlineScroll.GetVadjustment();
        double top = bounds.GetY(), height = bounds.GetHeight();
        // The list scrolls only when the row is partly out of view, and then places the row a
        // third of a page from the top. For example, with a 300 px page and a row at y 900, the
        // value becomes 800.
        if (top < adjustment.GetValue() || top + height > adjustment.GetValue() + adjustment.GetPageSize())
            adjustment.SetValue(Math.Max(0, top - adjustment.GetPageSize() / 3));
    }

    private async void GoToHeading(int index)
    {
        if (index < 0 || index >= _outline.Count) return;
        var heading = _outline[index];
        // In edit mode, a heading is found by its source line; in read mode, by its id in the
        // rendered page.
        if (_mode == ViewMode.Edit)
        {
            // -1 means no source heading matched this outline entry, so nothing moves.
            int line = OutlineSourceLines[index];
            if (line < 0) return;
            _editor.GoToLine(line);
            _editor.View.GrabFocus();
            HighlightEditorHeading();
            return;
        }
        SetActiveHeading(heading.Id);
        // The id is serialized to JSON, so it reaches the script as a quoted string. The && skips
        // the call if the page has not defined the function.
        await RunScriptAsync($"window.mdScrollToHeading && window.mdScrollToHeading({JsonSerializer.Serialize(heading.Id)})");
    }

    /// Indexed like _outline: each heading's source line, or -1.
    private int[] OutlineSourceLines => _outlineLines ??= FolderScan.OutlineSourceLines(
        _outline.Select(o => o.Text).ToList(), MarkdownEditingBase.SourceHeadings(_editor.Text));

    /// While editing, the outline is a contents list: the heading scrolled past marks the
    /// spot.
    private void HighlightEditorHeading()
    {
        if (_mode != ViewMode.Edit || _outline.Count == 0) return;
        // A heading counts as passed once its line is higher than 40 px below the editor's visible
        // top.
        int marginTop = _editor.TopY + 40;
        // The outline can lag an edit and still hold headings on lines it has since lost.
        int lines = _editor.LineCount;
        var ids = OutlineSourceLines;
        string? active = null;
        for (int i = 0; i < ids.Length; i++)
        {
            // Lines of -1, and lines beyond the editor's current line count, are skipped.
            if (ids[i] < 0 || ids[i] >= lines) continue;
            // The loop stops at the first heading still below the mark, and the last passed
            // heading becomes active. If no heading has been passed, the value is null and the
            // highlight is cleared.
            if (_editor.LineY(ids[i]) > marginTop) break;
            active = _outline[i].Id;
        }
        SetActiveHeading(active);
    }

    // ---- Folder & files ----

    /// Follow the open document: switch to its folder unless it lies inside the current one,
    /// then mark its row.
    private void UpdateSidebarFolder()
    {
        // A document in the current folder or one of its subfolders keeps the folder; any other
        // document switches to its own directory. For example, with the folder /notes,
        // /notes/a/b.md keeps it, but /tmp/x.md switches to /tmp.
        if (_path is { } d && Path.GetDirectoryName(d) is { } folder
            && (_folder == null || !FolderScan.IsInside(_path!, _folder)))
            SetFolder(folder);
        SelectCurrentFileRow();
    }

    /// Show a folder in the sidebar's Files tab.
    private void ShowFolderInSidebar(string folder)
    {
        // The path is made absolute, so comparisons in SetFolder and the watcher work on full
        // paths.
        SetFolder(Path.GetFullPath(folder));
        ShowSidebar(1);
    }

    private async Task OpenFolderAsync()
    {
        // The dialog opens in the current folder, or in BaseDir if there is none. A cancelled
        // dialog returns null and changes nothing.
        if (await Dialogs.SelectFolderAsync(Window, "Open Folder", _folder ?? BaseDir) is { } folder)
            ShowFolderInSidebar(folder);
    }

    /// A new folder clears the previous one's tree, selection, and expansions.
    private void SetFolder(string folder)
    {
        // Choosing the same folder again keeps its tree, its expansions and its watcher.
        if (_folder != null && AppSettings.SamePath(_folder, folder)) return;
        _folder = folder;
        // The trailing separator is trimmed, so "/home/me/notes/" gives "notes". A root such as
        // "/" has no name, so the full path is shown instead.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
        _folderLabel.SetLabel(name is { Length: > 0 } ? name : folder);
        _folderLabel.SetTooltipText(folder);
        _expandedDirs.Clear();
        _folderFiles = [];
        _fileList.RemoveAll();
        _fileRows = [];
        // The rescan is only requested here; EnsureSidebarContent runs it when the Files tab is
        // visible.
        _treeStale = true;
        WatchFolder();
        EnsureSidebarContent();
        // A search already typed in is rerun in the new folder.
        if (_searchBox.GetText().Trim().Length > 0) RunSidebarSearch();
    }

    // ---- Live folder watcher ----

    private void WatchFolder()
    {
        // The old watcher is disposed first, so no events arrive from the previous folder.
        _folderWatcher?.Dispose();
        _folderWatcher = null;
        if (_folder is null) return;
        try
        {
            // Only file and directory names are watched, so saving a file's contents raises no
            // event.
            var watcher = new FileSystemWatcher(_folder)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
            };
            watcher.Created += OnFolderEntryChanged;
            watcher.Deleted += OnFolderEntryChanged;
            watcher.Renamed += OnFolderEntryChanged;
            watcher.EnableRaisingEvents = true;
            _folderWatcher = watcher;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
                                      or UnauthorizedAccessException or PlatformNotSupportedException) { }
    }

    private void OnFolderEntryChanged(object sender, FileSystemEventArgs e)
    {
        // A rename away from .md still changes the tree, so the old name counts too. A folder that
        // appears, or one that held listed files, changes the paths under it.
        if (!IsMarkdownFile(e.Name) && !Directory.Exists(e.FullPath) &&
            !_folderFiles.Any(f => f.StartsWith(e.FullPath + Path.DirectorySeparatorChar)) &&
            !(e is RenamedEventArgs renamed && IsMarkdownFile(renamed.OldName))) return;
        // The watcher raises events on its own thread, so the timer is created and started on the
        // UI thread.
        PostToUi(() =>
        {
            // The timer is created once. Its callback only marks the tree stale; the rescan still
            // waits until the Files tab is shown.
            _folderTimer ??= new UiTimer(TimeSpan.FromMilliseconds(600), () =>
            {
                _treeStale = true;
                EnsureSidebarContent();
            }, false);
            _folderTimer.Start();   // coalesces: each change restarts the delay
        });
    }

    // ---- File tree ----

    private async void RefreshFileTree()
    {
        // The flag is cleared first, so a change that arrives during this scan marks the tree
        // stale again.
        _treeStale = false;
        _scanCts?.Cancel();
        if (_folder is not { } root) return;
        // The source is also kept in a local variable, so the check below can tell whether a newer
        // scan has replaced this one.
        var cts = _scanCts = new CancellationTokenSource();
        List<string> files;
        try
        {
            // At most MaxFiles files are listed.
            files = await Task.Run(() => FolderScan.MarkdownFiles(root, cts.Token).Take(FolderScan.MaxFiles).ToList(), cts.Token);
        }
        catch (OperationCanceledException) { return; }
        // If a newer scan started or the window closed, this result is dropped.
        if (cts != _scanCts || _closed) return;
        _folderFiles = files;
        ShowFileRows();
    }

    /// Rebuild the tree rows from the cached scan and the expansion set (no disk access).
    private void ShowFileRows()
    {
        if (_folder is not { } root) return;
        var walk = new FileTreeWalk(root);
        // A folder's first entry registers it with its parent, up to the root; only folders that
        // hold Markdown files appear.
        FolderEntry("", ref walk);
        foreach (var file in _folderFiles)
            FolderEntry(Path.GetDirectoryName(Path.GetRelativePath(root, file)) ?? "", ref walk).Files.Add(file);
        AddFolderRows("", 0, ref walk);
        var rows = walk.Rows;

        // _fileRows is replaced before the list is rebuilt, so each row's index matches its entry
        // in _fileRows.
        _fileRows = rows;
        _fileList.RemoveAll();
        foreach (var r in rows)
        {
            var box = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
            box.SetMarginStart(8 + 14 * r.Depth);
            box.SetMarginEnd(6);
            box.SetMarginTop(2);
            box.SetMarginBottom(2);
            // Files get a document icon; folders get a down arrow when expanded and a right arrow
            // when collapsed.
            string icon = r.IsFile ? "text-x-generic-symbolic"
                : _expandedDirs.Contains(r.Path) ? "pan-down-symbolic" : "pan-end-symbolic";
            box.Append(Gtk.Image.NewFromIconName(icon));
            var label = Gtk.Label.New(Path.GetFileName(r.Path));
            label.SetXalign(0);
            label.SetEllipsize(Pango.EllipsizeMode.End);
            label.SetTooltipText(r.Path);
            box.Append(label);
            _fileList.Append(box);
        }
        // After a rebuild, the open document's row is selected again.
        SelectCurrentFileRow();
    }

    private void OnFileRowActivated(int index)
    {
        if (index < 0 || index >= _fileRows.Count) return;
        var row = _fileRows[index];
        if (!row.IsFile)
        {
            // If Remove returns false, the folder was collapsed and is added instead, so each
            // activation toggles it. The rows are rebuilt from the cached list without reading the
            // disk.
            if (!_expandedDirs.Remove(row.Path)) _expandedDirs.Add(row.Path);
            ShowFileRows();
            return;
        }
        // A file deleted since the scan causes a rescan instead of opening.
        if (!File.Exists(row.Path)) { _treeStale = true; EnsureSidebarContent(); return; }
        _ = NavigateToAsync(row.Path);
    }

    /// Mark the tree row of the open document, if it appears in the tree.
    private void SelectCurrentFileRow()
    {
        if (_path == null) return;
        // Paths are compared with AppSettings.SamePath, not with plain string equality.
        int index = _fileRows.FindIndex(r => r.IsFile && AppSettings.SamePath(r.Path, _path));
        // The document may be missing from the tree, for example inside a collapsed folder or past
        // the MaxFiles limit.
        if (index >= 0 && _fileList.GetRowAtIndex(index) is { } row) _fileList.SelectRow(row);
        else _fileList.UnselectAll();
    }

    // ---- Sidebar find ----

    private async void RunSidebarSearch()
    {
        // The previous search is cancelled, and its results are cleared before this one starts.
        _searchCts?.Cancel();
        string query = _searchBox.GetText().Trim();
        _searchResults.RemoveAll();
        _hits = [];
        if (_folder is not { } root || query.Length == 0)
        {
            // A message appears only when a query was typed but there is no folder; an empty query
            // clears the status.
            _searchStatus.SetLabel(_folder == null && query.Length > 0
                ? "Open a document or folder to search." : "");
            return;
        }
        var cts = _searchCts = new CancellationTokenSource();
        _searchStatus.SetLabel("Searching…");
        List<SearchHit> hits;
        try
        {
            // The folder scan and the search both run on a worker thread, over at most MaxFiles
            // files.
            hits = await Task.Run(
                () => FolderScan.Search(FolderScan.MarkdownFiles(root, cts.Token).Take(FolderScan.MaxFiles), query, cts.Token),
                cts.Token);
        }
        catch (OperationCanceledException) { return; }
        // If a newer search started or the window closed, these hits are dropped.
        if (cts != _searchCts || _closed) return;
        // The query is stored with its hits, so opening a hit searches for the text that found it,
        // even if the box has changed since.
        _searchQuery = query;
        _hits = hits;
        foreach (var hit in hits)
        {
            var row = Gtk.Box.New(Gtk.Orientation.Vertical, 1);
            row.SetMarginStart(8);
            row.SetMarginEnd(8);
            row.SetMarginTop(3);
            row.SetMarginBottom(3);
            var where = Gtk.Label.New($"{Path.GetRelativePath(root, hit.Path)}:{hit.Line + 1}");
            where.AddCssClass("mdr-hit-where");
            where.SetXalign(0);
            where.SetEllipsize(Pango.EllipsizeMode.Middle);
            var snippet = Gtk.Label.New(hit.Snippet);
            snippet.SetXalign(0);
            snippet.SetEllipsize(Pango.EllipsizeMode.End);
            row.Append(where);
            row.Append(snippet);
            _searchResults.Append(row);
        }
        // Counts use the current culture's grouping. For example, 1234 hits below MaxHits show as
        // "1,234 matches" in English.
        var culture = CultureInfo.CurrentCulture;
        // A count of MaxHits or more is shown as the first MaxHits.
        _searchStatus.SetLabel(hits.Count switch
        {
            0 => "No matches",
            1 => "1 match",
            < FolderScan.MaxHits => string.Format(culture, "{0:N0} matches", hits.Count),
            _ => string.Format(culture, "First {0:N0} matches", FolderScan.MaxHits)
        });
    }

    private async void OpenSearchHit(int index)
    {
        if (index < 0 || index >= _hits.Count) return;
        var hit = _hits[index];
        // If the hit is in the open document, the find starts at its line, and nothing is
        // reopened.
        if (_path != null && AppSettings.SamePath(_path, hit.Path))
        {
            StartFind(_searchQuery, hit.Line);
            return;
        }
        else if (!File.Exists(hit.Path) || !await NavigateToAsync(hit.Path))
        {
            return;
        }
        // Edit mode can search at once. Read mode stores the find, to be run after rendering.
        if (_mode == ViewMode.Edit) StartFind(_searchQuery, hit.Line);
        else _pendingFind = (_searchQuery, hit.Line);   // once the rendering has happened
    }

    // ---- Status bar ----

    private Gtk.Widget DocumentColumn()
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 0);
        _split.SetVexpand(true);
        box.Append(_split);
        box.Append(_statusBar);
        return box;
    }

    private void BuildStatusBar()
    {
        _statusBar.AddCssClass("mdr-statusbar");
        _linkLabel.AddCssClass("mdr-dim");
        _linkLabel.AddCssClass("caption");
        _linkLabel.SetEllipsize(Pango.EllipsizeMode.Middle);
        _linkLabel.SetSingleLineMode(true);
        _linkLabel.SetXalign(0);
        _linkLabel.SetHexpand(true);
        _linkLabel.SetMarginStart(4);
        _linkLabel.SetMarginEnd(8);
        _statusBar.Append(_linkLabel);

        // The label starts empty; UpdateStatusBar fills it with the trial text.
        _trialButton = Gtk.Button.NewWithLabel("");
        _trialButton.AddCssClass("flat");
        _trialButton.AddCssClass("mdr-trial");
        _trialButton.SetTooltipText("Your Markdown Pro trial — click for license options");
        _trialButton.OnClicked += (_, _) => LicenseWindow.ShowShared(Window);
        _statusBar.Append(_trialButton);

        _statsLabel.AddCssClass("mdr-dim");
        _statsLabel.AddCssClass("caption");
        _statsLabel.SetMarginStart(6);
        _statsLabel.SetMarginEnd(6);
        _statusBar.Append(_statsLabel);

        _statusBar.Append(Separator());
        // The zoom buttons change zoom in steps of 0.1; the middle button resets it to 1.0.
        _statusBar.Append(IconButton("zoom-out-symbolic", "Zoom out (Ctrl+-)", () => AdjustZoom(-0.1)));
        _zoomButton = TextButton("100%", "Reset zoom to 100% (Ctrl+0)", () => SetZoom(1.0));
        _statusBar.Append(_zoomButton);
        _statusBar.Append(IconButton("zoom-in-symbolic", "Zoom in (Ctrl++)", () => AdjustZoom(0.1)));

        _statusBar.SetVisible(AppSettings.ShowStatusBar);
    }

    private void UpdateStatusBar()
    {
        _trialButton.SetVisible(Edition.InTrial);
        _trialButton.SetLabel(Edition.Trial.Label);
        // The invariant culture keeps the label as digits and "%". For example, a zoom of 1.1
        // shows as "110%".
        _zoomButton.SetLabel(string.Create(CultureInfo.InvariantCulture, $"{Math.Round(_zoom * 100)}%"));
        bool show = AppSettings.ShowStatusBar;
        // The bar is changed only when its visibility differs from the setting; hiding it also
        // clears the hover text.
        if (_statusBar.GetVisible() != show)
        {
            _statusBar.SetVisible(show);
            if (!show) ShowLinkStatus(null);   // clear hover text that is no longer seen
        }
    }

    /// <summary>
    /// Only the setting is flipped; UpdateStatusBar reads it and shows or hides the bar.
    /// </summary>
    private void ToggleStatusBar() => AppSettings.ShowStatusBar = !AppSettings.ShowStatusBar;

    private void ShowStats(int words, int characters, int minutes)
    {
        var culture = CultureInfo.CurrentCulture;
        // Exactly one word is singular, and zero gives "0 words". A reading time of zero minutes
        // is left out.
        string text = words == 1 ? "1 word" : string.Format(culture, "{0:N0} words", words);
        if (minutes > 0) text += string.Format(culture, " · {0} min", minutes);
        _statsLabel.SetLabel(text);
        _statsLabel.SetTooltipText(string.Format(culture, "{0:N0} characters", characters));
    }

    /// Show a hovered link on one line of the status bar; null clears it.
    private void ShowLinkStatus(string? text) =>
        _linkLabel.SetLabel(text?.Replace('\n', ' ').Replace('\r', ' ') ?? "");

    /// A template's text filled in, with CRLF line endings read back as LF.
    private static string Fill(string text) => Templates.Fill(text).Replace("\r\n", "\n");

    /// <summary>A new untitled window from a template: "builtin:NAME" or "file:PATH", as the Templates menu names them.</summary>
    private async void NewFromTemplate(string name)
    {
        // For "builtin:" names, every built-in template whose title equals the part after the
        // prefix opens in a new untitled window.
        if (name.StartsWith("builtin:", StringComparison.Ordinal))
        {
            foreach (var (title, body) in Templates.BuiltIn)
                if (title == name["builtin:".Length..]) _app.OpenUntitled(Fill(body));
            return;
        }
        // A name without the "file:" prefix is used whole as the path.
        var path = name.StartsWith("file:", StringComparison.Ordinal) ? name["file:".Length..] : name;
        try
        {
            // Read as UTF-8; a byte-order mark, if present, is skipped.
            _app.OpenUntitled(Fill(File.ReadAllText(path, System.Text.Encoding.UTF8)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed read shows the template's file name, without its extension, together with
            // the system's error message.
            await Dialogs.InfoAsync(Window, $"Couldn't open the template \"{Path.GetFileNameWithoutExtension(path)}\".", ex.Message);
        }
    }

    /// <summary>Saves the document's text as a template in the Templates folder.</summary>
    private async Task SaveAsTemplateAsync()
    {
        try
        {
            // The folder is created before the dialog, so the dialog can open in it.
            Directory.CreateDirectory(Templates.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't create the Templates folder.", ex.Message);
            return;
        }
        // The suggested name is the document's file name, or "My Template" for an untitled
        // document, with ".md" added.
        var path = await Dialogs.SaveFileAsync(Window, "Save as Template", Templates.Folder,
            (_path is not null ? Path.GetFileNameWithoutExtension(_path) : "My Template") + ".md",
            Dialogs.Filter("Markdown template", "*.md"));
        if (path is null) return;
        try
        {
            // The text is written as UTF-8 without a byte-order mark. Menus are refreshed
            // afterward so the new template appears in them.
            File.WriteAllText(path, SourceText, new System.Text.UTF8Encoding(false));
            _app.RefreshMenus();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, $"Couldn't save \"{Path.GetFileName(path)}\".", ex.Message);
        }
    }

    private async void OpenTemplatesFolder()
    {
        try
        {
            Directory.CreateDirectory(Templates.Folder);
            // The folder is created first, so there is always a folder to open.
            Xdg.Open(Templates.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't create the Templates folder.", ex.Message);
        }
    }

    // ---- Integrated terminal (Pro) ---------------------------------------

    private bool TerminalVisible => _termRevealer.GetRevealChild();

    /// <summary>
    /// The terminal counts as focused when the window's focused widget lies inside the terminal
    /// view.
    /// </summary>
    private bool TerminalFocused => _termView != null
        && Window.GetFocus() is { } w && IsInside(w, _termView);

    /// The document's folder, falling back to home.
    private string TerminalFolder =>
        Path.GetDirectoryName(_path) is { Length: > 0 } folder ? folder : Xdg.Home;
}
