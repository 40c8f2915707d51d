using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace MarkdownReader;

/// <summary>One window: menus, toolbar, WebView2, the Scintilla editor, the
/// outline sidebar, the terminal drawer, and the per‑window document lifecycle —
/// rendering, editing, the disk watcher, navigation, and the session close
/// decision.</summary>
internal sealed partial class MainForm : Form
{
    private async void SetMode(ViewMode mode)
    {
        var old = _mode;
        // Same mode, or an editing mode the window may not enter, is a no-op. The toolbar is still
        // refreshed so its buttons show the mode that actually stays.
        if (old == mode || (mode != ViewMode.Read && (IsReadOnly || !RequirePro())))
        {
            UpdateToolbar();
            return;
        }
        // Where the document currently is, as a fraction, so the switch keeps your place.
        var fraction = old == ViewMode.Read
            ? await PreviewScrollFractionAsync()
            : _editor.ScrollFraction;
        _mode = mode;
        if (mode != ViewMode.Read)
        {
            // Only the editing modes are remembered; going back to Read leaves the last edit mode
            // as it was.
            AppSettings.LastEditMode = (int)mode;
        }
        if (_findBarShown)
        {
            await HideFindBarAsync();
        }
        // Opening the editor needs room for it: a 1120-wide window on a ~1280px
        // work area compresses both panes to unreadable widths, so the window
        // grows — to a full screen if it has to — and a larger symmetric split.
        // Leaving the editor puts the window back, restoring the user's chosen
        // width (and the sidebar) in case they moved or resized it meanwhile.
        if (mode == ViewMode.Split)
        {
            var screen = Screen.FromControl(this).WorkingArea;
            var sidebar = _outer.Panel1Collapsed ? 0 : _outer.SplitterDistance;
            // At 150% scaling with a 300px sidebar: 1680 + 300 = 1980, which the Min below then
            // limits to the screen width.
            var wanted = LogicalToDeviceUnits(1120) + sidebar;
            // Only a normal window narrower than 1000 logical pixels plus the sidebar is grown;
            // maximized and already-wide windows keep their size.
            if (WindowState == FormWindowState.Normal && Width < LogicalToDeviceUnits(1000) + sidebar)
            {
                // Only the first grow records bounds, so what is restored later is the user's own
                // size, never one this method produced.
                if (_preEditBounds == null)
                {
                    _preEditBounds = Bounds;
                    _preEditPopOut = _sidebarPopOut;
                }
                var width = Math.Min(screen.Width, wanted);
                // Moves the window left just enough to keep its right edge on screen: a 1920 work
                // area, Left 900 and width 1400 give Min(900, 520) = 520.
                var left = Math.Max(screen.Left, Math.Min(Left, screen.Right - width));
                Bounds = new Rectangle(left, Top, width, Height);
            }
        }
        else if (_preEditBounds is { } remembered)
        {
            // A maximized window isn't resized, but the remembered bounds are still dropped below.
            if (WindowState == FormWindowState.Normal)
            {
                Bounds = remembered;
                _sidebarPopOut = _outer.Panel1Collapsed ? 0 : _preEditPopOut;
            }
            _preEditBounds = null;
        }
        switch (mode)
        {
            case ViewMode.Read:
                _split.Panel2Collapsed = false;
                _split.Panel1Collapsed = true;
                break;
            case ViewMode.Edit:
                _split.Panel1Collapsed = false;
                _split.Panel2Collapsed = true;
                break;
            case ViewMode.Split: // the rest of the window for the document on the right.
                _split.Panel1Collapsed = false;
                _split.Panel2Collapsed = false;
                // The editor (Panel1) gets 42%: a 1600-wide split puts the splitter at 672.
                _split.SplitterDistance = (int)(_split.Width * 0.42);
                break;
        }
        UpdateEditorPadding();
        UpdateToolbar();
        RefreshAuthorship();
        if (mode == ViewMode.Read)
        {
            _webView.Focus();
        }
        else
        {
            _editor.Focus();
        }
        // Only a switch from Read or from edit-only moves the other pane; otherwise the heading
        // highlight is just refreshed.
        if (old == ViewMode.Read)
        {
            // Preview → editor: the text was already consistent, so just lay
            // out the editor and put the view where the preview was.
            _editor.ScrollToFraction(fraction);
            HighlightEditorHeading();
        }
        else if (old == ViewMode.Edit && _ready)
        {
            // A moment for a pane that was just hidden to report its size
            // again before the preview is scrolled.
            await Task.Delay(50);
            await PreviewScrollToAsync(fraction);
        }
        else
        {
            HighlightEditorHeading();
        }
    }

    /// <summary>Scrolls the preview the same fraction down as the editor via
    /// mdScrollFraction.</summary>
    private async Task PreviewScrollToAsync(double fraction)
    {
        if (!_ready)
        {
            return;
        }
        // The invariant culture writes the number with a '.', so a comma-decimal locale can't turn
        // it into two script arguments. The && guard makes a page without the function a no-op.
        await _webView.CoreWebView2.ExecuteScriptAsync(
            "window.mdScrollFraction && window.mdScrollFraction(" +
            fraction.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
    }

    /// <summary>Scroll‑link (split view): match the preview to the editor, at
    /// most one round‑trip in flight — otherwise a call would queue per
    /// notification.</summary>
    private async void SyncPreviewScroll()
    {
        if (_mode != ViewMode.Split || !_ready)
        {
            return;
        }
        // A notification arriving mid-round-trip only sets the flag; the loop below then makes one
        // more pass with the editor's latest fraction, so a burst costs at most two calls.
        if (_syncBusy)
        {
            _syncAgain = true;
            return;
        }
        _syncBusy = true;
        try
        {
            do
            {
                _syncAgain = false;
                await PreviewScrollToAsync(_editor.ScrollFraction);
            }
            while (_syncAgain && _mode == ViewMode.Split && !IsDisposed);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            // Page gone (navigation, closing); the next event retries.
        }
        finally
        {
            // Cleared in finally, so a page that vanished mid-call doesn't block scroll-linking
            // for good.
            _syncBusy = false;
        }
    }

    private void UpdateEditorPadding()
    {
        var pad = LogicalToDeviceUnits(MaxFolderDepth);
        if (_mode == ViewMode.Edit)
        {
            // In edit-only the width that isn't needed is padding: the text is
            // read in a column, not smeared from wall to wall.
            pad = Math.Max(pad, (_editorHost.ClientSize.Width - LogicalToDeviceUnits(820)) / 2);
        }
        _editorHost.Padding = new Padding(pad, LogicalToDeviceUnits(10), pad, 0);
    }

    private async Task<double> PreviewScrollFractionAsync()
    {
        if (!_ready)
        {
            return 0;
        }
        var result = await _webView.CoreWebView2.ExecuteScriptAsync(
            "window.mdScrollFraction ? window.mdScrollFraction() : 0");
        return double.TryParse(result, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0;
    }

    // ---- Theme (the app owns its theme; the page just renders it) ----------

    /// <summary>The effective dark/light mode: the user's choice, or the system
    /// setting when on "system".</summary>
    private static bool IsDarkTheme => AppSettings.Theme switch
    {
        "dark" => true,
        "light" => false,
        _ => SystemUsesDarkTheme(),
    };

    private void ApplyEditorStyle()
    {
        var dark = IsDarkTheme;
        _editor.ApplyAppearance(dark, EditorFontFamily(), AppSettings.ShowLineNumbers);
        _editorHost.BackColor = _editor.EditorBackColor;
        // The three split containers share one background.
        _outer.BackColor = _termSplit.BackColor = _split.BackColor = dark
            ? Color.FromArgb(61, 68, 77)
            : SystemColors.ControlLight;
        ApplySidebarColors(dark);
        ApplyStatusBarColors(dark);
    }

    /// <summary>The editor's family, validated — an unknown family name falls back to Consolas.</summary>
    private static string EditorFontFamily()
    {
        var family = AppSettings.MonoFont.Length > 0 ? AppSettings.MonoFont : "Consolas";
        try
        {
            // Constructing the family throws ArgumentException for a family that isn't installed;
            // the instance is only a probe. An empty setting means Consolas.
            using var font = new FontFamily(family);
            return family;
        }
        catch (ArgumentException)
        {
            return "Consolas";
        }
    }

    /// <summary>Windows' own app theme, when it says dark.</summary>
    private static bool SystemUsesDarkTheme()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // 0 means apps use dark. A missing key or value, a non-integer value, or any error
            // counts as light.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch
        {
            return false;
        }
    }

    private void Reload()
    {
        if (_path == null)
        {
            return;
        }
        if (IsDirty && MessageBox.Show(this,
            "Discard your unsaved changes to \"" + DisplayName + "\" and reload it from disk?",
            "Markdown Reader", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
        {
            return;
        }
        HideInfoBar();
        LoadFromDisk();
        RenderDocument();
    }

    // ---- Save ---------------------------------------------------------------

    /// <summary>File ▸ Save. False when nothing was saved (preview-only window,
    /// a failed write, or a cancelled Save As).</summary>
    private bool Save()
    {
        if (IsReadOnly)
        {
            return false;    // preview-only windows have no Save
        }
        return _path != null ? WriteTo(_path) : SaveAs();
    }

    private bool SaveAs()
    {
        if (IsReadOnly)
        {
            return false;    // preview-only windows have no Save As
        }
        using var dialog = new SaveFileDialog
        {
            Title = "Save Markdown File",
            Filter = "Markdown files (*.md)|*.md|All files (*.*)|*.*",
            FileName = _path != null ? Path.GetFileName(_path) : "Untitled.md",
            InitialDirectory = BaseDir,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return false;
        }
        // Taken before _path changes; it decides below whether relative image links need a fresh
        // render.
        var previousDir = _path != null ? Path.GetDirectoryName(_path) : null;
        if (!WriteTo(dialog.FileName))
        {
            return false;
        }
        // _path moves to the new file only after a successful write, so a failed Save As leaves
        // the window on its old file.
        _path = dialog.FileName;
        AppSettings.AddRecent(_path);
        UpdateTitle();
        UpdateTerminalHeader();
        WatchFile();
        UpdateSidebarFolder();
        // Untitled documents have a null previous folder and always count as moved. Windows paths
        // compare without case.
        var dirChanged = !string.Equals(previousDir, Path.GetDirectoryName(_path), StringComparison.OrdinalIgnoreCase);
        if (dirChanged)
        {
            // Relative image paths now resolve against a different folder, so cached images are
            // stale.
            _imageCache.Clear();
            RenderDocument();
        }
        return true;
    }

    private bool WriteTo(string path)
    {
        try
        {
            var text = _editor.Text;
            // The file keeps its own line endings: LF files get CRLF turned back into LF. UTF-8 is
            // written without a BOM.
            File.WriteAllText(path, _newline == "\r\n" ? text : text.Replace("\r\n", "\n"), new UTF8Encoding(false));
            // _savedText keeps the editor's form of the text, before newline conversion, so
            // CheckDisk can compare it with ToEditorText of the file and recognize this window's
            // own save. It is set only after the write succeeds, so a failed save leaves the
            // document dirty.
            _savedText = text;
            _editor.SetSavePoint();
            RecordSave(path, text);
            UpdateTitle();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't save \"" + Path.GetFileName(path) + "\".\n\n" + ex.Message,
                "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>"Do you want to save the changes …?" — the document never closes
    /// silently. True when the prompt didn't veto the action (save done, or
    /// discard chosen, or nothing unsaved at all).</summary>
    private bool ConfirmSaveChanges()
    {
        if (!IsDirty)
        {
            return true;
        }
        var answer = MessageBox.Show(this,
            "Do you want to save the changes you made to \"" + DisplayName + "\"?",
            "Markdown Reader", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
        // Yes followed by a failed write or a cancelled Save As vetoes, just like Cancel.
        return answer == DialogResult.No || (answer == DialogResult.Yes && Save());
    }

    // ---- Session state -------------------------------------------------------

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (!ConfirmSaveChanges())
        {
            e.Cancel = true;
            return;
        }
        // Nothing is stored when the close was cancelled above.
        RememberFileState();
        _context.WindowClosing(this, e.CloseReason);
        // The client size to reopen with, without the room the editor or a
        // popped-out sidebar added.
        var chromeWidth = Width - ClientSize.Width;
        // RestoreBounds gives the normal-state size when the window is closed maximized or
        // minimized.
        var bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        // When the editor grew the window, its pre-edit size is saved instead. Example: chrome 16,
        // pre-edit width 1000, pop-out 200 give 1000 - 200 - 16 = 784.
        var width = _preEditBounds is { } preEdit
            ? preEdit.Width - _preEditPopOut
            : bounds.Width - _sidebarPopOut;
        AppSettings.WindowWidth = width - chromeWidth;
        AppSettings.WindowHeight = bounds.Height - (Height - ClientSize.Height);
    }

    // ---- Zoom ---------------------------------------------------------------

    private void AdjustZoom(double delta) => SetZoom(Math.Clamp(Math.Round((_zoom + delta) * 10) / 10, 0.5, 3.0));

    private void SetZoom(double zoom)
    {
        _zoom = zoom;
        if (_ready)
        {
            // The page zoom is 0.8 × the stored zoom, so 1.0 displays at 80%. Before the view is
            // ready only _zoom holds the value.
            _webView.ZoomFactor = 0.8 * zoom;
        }
        UpdateToolbar();
    }

    // ---- Document / clipboard actions (webview scripts) ---------------------

    /// <summary>Runs an extraction script that returns one JSON string and gets that string back.</summary>
    private async Task<string> ScriptStringAsync(string js)
    {
        if (!_ready)
        {
            return "";
        }
        // A JavaScript string comes back quoted and escaped. A result of null or a non-string ends
        // up as "".
        var raw = await _webView.CoreWebView2.ExecuteScriptAsync(js); // a JSON-encoded string
        try
        {
            return JsonSerializer.Deserialize<string>(raw) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private async Task CopyPlainAsync()
    {
        var text = await ScriptStringAsync(PlainTextJs);
        // Clipboard.SetText rejects an empty string, and an empty result also leaves the clipboard
        // as it was.
        if (text.Length > 0)
        {
            Clipboard.SetText(text);
        }
    }

    private async Task CopyStylizedAsync()
    {
        var fragment = await ScriptStringAsync(HtmlFragmentJs);
        if (fragment.Length == 0)
        {
            return;
        }
        var text = await ScriptStringAsync(PlainTextJs);
        // Plain text goes alongside the HTML for targets that don't take HTML.
        ClipboardHtml.SetHtmlAndText(StyledFragment(fragment), text);
    }

    /// <summary>Wraps a rendered-body fragment in the app's own styling — the
    /// preview CSS plus the user's override — inside the markdown-body
    /// container, so it pastes styled.</summary>
    private static string StyledFragment(string fragment) =>
        $"<style>{Css}\n{UserOverrideCss()}</style><div class=\"markdown-body\">{fragment}</div>";

    private async Task SelectAllAsync()
    {
        _webView.Focus();
        // The script returns '' so the result parses as a JSON string. Without an element with id
        // content, the whole body is selected.
        await ScriptStringAsync(@"(function(){var el=document.getElementById('content')||document.body;var r=document.createRange();r.selectNodeContents(el);var s=window.getSelection();s.removeAllRanges();s.addRange(r);return '';})()");
    }

    /// <summary>The document being shown — what every per-window command acts on.</summary>
    public string? DocumentPath => _path;

    private bool NavigateTo(string path, string? anchor = null)
    {
        // A full path keeps the same-file check and the history independent of how the link was
        // written.
        path = Path.GetFullPath(path);
        // The same document only scrolls; history is left alone.
        if (_path != null && AppSettings.SamePath(path, _path))
        {
            if (anchor != null)
            {
                ScrollToAnchor(anchor);
            }
            return true;
        }
        if (IsReadOnly)
        {
            // A preview-only window stays its one document — the target
            // opens in its own window instead.
            _context.OpenWindow(path);
            return false;
        }
        if (!ConfirmSaveChanges())
        {
            return false;
        }
        if (_path != null)
        {
            _back.Add(_path);
        }
        // A new navigation drops the forward history.
        _forward.Clear();
        ShowDocument(path, anchor);
        return true;
    }

    private void GoBack() => GoInHistory(_back, _forward);

    private void GoForward() => GoInHistory(_forward, _back);

    private void GoInHistory(List<string> from, List<string> to)
    {
        if (from.Count == 0 || !ConfirmSaveChanges())
        {
            return;
        }
        var path = from[^1];
        // The entry is removed before the existence check, so a missing file leaves history for
        // good.
        from.RemoveAt(from.Count - 1);
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "\"" + Path.GetFileName(path) + "\" is no longer there.",
                "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateToolbar();
            return;
        }
        if (_path != null)
        {
            to.Add(_path);
        }
        ShowDocument(path, null);
    }

    private void ShowDocument(string path, string? anchor)
    {
        // The outgoing document's zoom and position are stored before _path changes.
        RememberFileState();
        HideInfoBar();
        _path = path;
        // A refused disk change belongs to the previous document.
        _declinedDiskText = null;
        AppSettings.AddRecent(path);
        RestoreFileState();
        LoadFromDisk();
        if (_mode == ViewMode.Edit)
        {
            _editor.ScrollToFraction(_previewFraction);
        }
        _pendingAnchor = anchor;     // jumps land after the delayed initial load
        // The outline stays empty until the new render reports its headings.
        UpdateOutline(new List<OutlineItem>());
        SetActiveHeading(null);
        // Re-applies the zoom RestoreFileState just loaded.
        SetZoom(_zoom);
        RenderDocument();
        WatchFile();
        UpdateSidebarFolder();
        UpdateToolbar();
    }

    /// <summary>Scrolls the just‑shown document to a heading (file‑link #fragment).
    /// The initial load is delayed, so a jump that arrives with the launch is
    /// held as the pending scroll instead of firing at an unnavigated window.</summary>
    public void ShowSection(string? anchor)
    {
        if (anchor == null)
        {
            return;
        }
        if (_ready)
        {
            ScrollToAnchor(anchor);
        }
        else
        {
            _pendingAnchor = anchor;
        }
    }

    private async void ScrollToAnchor(string anchor)
    {
        if (!_ready)
        {
            return;
        }
        try
        {
            await _webView.CoreWebView2.ExecuteScriptAsync(
                "window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(anchor) + ")");
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void RestoreFileState()
    {
        var state = _path == null ? null : AppSettings.FileState(_path);
        // A file with no stored state opens at the default zoom and at the top.
        _zoom = state?.Zoom ?? AppSettings.DefaultZoom;
        _previewFraction = state?.Scroll ?? 0;
    }

    /// <summary>Remembers this document's zoom and position, for when a window
    /// next (re)shows it.</summary>
    private void RememberFileState()
    {
        if (_path == null)
        {
            return;
        }
        // In edit-only the editor is the only pane showing a position.
        var fraction = _mode == ViewMode.Edit ? _editor.ScrollFraction : _previewFraction;
        AppSettings.SetFileState(_path, _zoom, fraction);
    }

    // ---- File ▸ Open Recent (rebuilt each time the menu opens) ---------------

    private ToolStripMenuItem BuildRecentMenu()
    {
        var recent = new ToolStripMenuItem("Open &Recent");
        recent.DropDown.ShowItemToolTips = true;    // full paths

        // The placeholder makes the item a submenu from the start.
        var empty = new ToolStripMenuItem("No Recent Documents") { Enabled = false };
        recent.DropDownItems.Add(empty);

        recent.DropDownOpening += (_, _) =>
        {
            // Disposing an item takes it out of the collection, so the loop walks a copy.
            foreach (var item in recent.DropDownItems.Cast<ToolStripItem>().ToList())
            {
                item.Dispose();
            }
            var list = AppSettings.RecentFiles;
            for (var i = 0; i < list.Count; i++)
            {
                var path = list[i];
                // For a file in a drive root there is no folder name, so no suffix is shown.
                var folder = Path.GetFileName(Path.GetDirectoryName(path)) ?? "";
                var item = new ToolStripMenuItem(
                    $"&{(i + 1) % 10} {Path.GetFileName(path).Replace("&", "&&")}" +
                    (folder.Length > 0 ? "  —  " + folder.Replace("&", "&&") : ""))
                {
                    ToolTipText = path,
                };
                item.Click += (_, _) => OpenRecent(path);
                recent.DropDownItems.Add(item);
            }
            if (list.Count == 0)
            {
                recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
            }
            recent.DropDownItems.Add(new ToolStripSeparator());
            recent.DropDownItems.Add(new ToolStripMenuItem("&Clear Menu", null,
                (_, _) => AppSettings.ClearRecent()) { Enabled = list.Count > 0 });
        };
        return recent;
    }

    private void OpenRecent(string path)
    {
        if (File.Exists(path))
        {
            _context.OpenWindow(path);
            return;
        }
        AppSettings.RemoveRecent(path);
        MessageBox.Show(this,
            "\"" + Path.GetFileName(path) + "\" can't be found. It may have been moved or deleted.",
            "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---- Watch the open file: show the change, never hijack the reading -------

    /// <summary>File-watcher threads: the action posts to this window's own UI
    /// thread, and is dropped if the window has closed meanwhile.</summary>
    private void PostToUi(Action action)
    {
        try
        {
            // BeginInvoke needs a window handle. The inner check covers a close between posting
            // and running.
            if (IsHandleCreated && !IsDisposed)
            {
            BeginInvoke(() =>
            {
                if (!IsDisposed)
                {
                    action();
                }
            });
            }
        }
        catch (InvalidOperationException)
        {
            // The window closed between the IsDisposed check and the marshal —
            // the change no longer matters.
        }
    }

    private void WatchFile()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _deletedBarShown = false;
        // Without a handle PostToUi would drop every event, so no watcher is created.
        if (_path == null || !IsHandleCreated || Path.GetDirectoryName(_path) is not { } dir)
        {
            return;
        }
        // Events can arrive on watcher threads — hop to the UI thread, where the
        // check settles (a debounce queues a retry too for a file seen mid-write).
        try
        {
            var watcher = new FileSystemWatcher(dir, Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            FileSystemEventHandler changed = (_, _) => PostToUi(QueueDiskCheck);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (_, _) => PostToUi(QueueDiskCheck);
            // After a buffer overflow events may be missing, so the file is checked rather than
            // trusted.
            watcher.Error += (_, _) => PostToUi(QueueDiskCheck);
            // Raising starts only once every handler is attached.
            watcher.EnableRaisingEvents = true;
            _fileWatcher = watcher;
        }
        catch (Exception)
        {
            // No watching for this file (remote/unavailable path).
        }
    }

    private void QueueDiskCheck()
    {
        // Stop then Start restarts the interval, so a burst of watcher events collapses into one
        // check after things go quiet.
        _diskTimer.Stop();
        _diskTimer.Start();
    }

    private void BuildInfoBar()
    {
        _infoBar.Controls.Add(_infoText);
        _diskTimer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer one-shot; only a new event or a retry starts it
            // again.
            _diskTimer.Stop();
            CheckDisk();
        };
    }

    /// <summary>Reads the open file and acts: a clean window reloads the change
    /// in place (keeping the caret/scroll); a dirty one asks, with Reload and Keep Mine.</summary>
    private void CheckDisk()
    {
        if (_path == null)
        {
            return;
        }
        if (!File.Exists(_path))
        {
            _deletedBarShown = true;
            ShowInfoBar("This file was deleted or moved on disk. Its text is still here — save to keep it.",
                ("Dismiss", HideInfoBar));
            return;
        }
        string raw;
        try
        {
            // Only a successful read clears the deleted notice below.
            raw = File.ReadAllText(_path, Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Another app is still writing it — retry shortly.
            if (++_diskRetries <= 5)
            {
                QueueDiskCheck();
            }
            return;
        }
        _diskRetries = 0;
        if (_deletedBarShown)
        {
            _deletedBarShown = false;
            HideInfoBar();
        }
        var text = ToEditorText(raw);
        // Both values are in editor form, so a change that only differs in line endings from what
        // was saved or refused doesn't count as a change.
        if (text == _savedText || text == _declinedDiskText)
        {
            return;                                      // our own save, or a change already refused
        }
        // Without authorship tracking, every disk change counts as external.
        var author = TracksAuthorship ? DiskChangeAuthor() : Authorship.External;
        if (!IsDirty)
        {
            ReloadInPlace(raw, author);                  // keep the reader's place
            return;
        }
        ShowInfoBar("This file changed on disk.",
            ("Reload", () =>
            {
                HideInfoBar();
                try
                {
                    // The file is read again at click time, because it may have changed since the
                    // bar appeared.
                    ReloadInPlace(File.ReadAllText(_path, Encoding.UTF8), author);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    QueueDiskCheck();
                }
            }),
            ("Keep Mine", () =>
            {
                // Remembering the refused text stops the same content from prompting again, while
                // any later, different change still prompts. ReloadInPlace and ShowDocument clear
                // it.
                _declinedDiskText = text;
                HideInfoBar();
            }));
    }

    /// <summary>Replaces the document with disk content the window isn't editing,
    /// preserving the reader's place.</summary>
    private void ReloadInPlace(string raw, Author author)
    {
        RecordDiskChange(raw, author);
        // Taken before the text is replaced, and restored afterwards.
        var firstVisibleLine = _editor.FirstVisibleLine;
        var pos = _editor.CurrentPosition;
        SetDocumentText(raw);
        _declinedDiskText = null;
        // The caret is clamped to the new length: position 500 in a text now 300 long lands at
        // 300.
        _editor.SetEmptySelection(Math.Min(pos, _editor.TextLength));
        _editor.FirstVisibleLine = firstVisibleLine;
        LiveRenderAsync();
    }

    private void ShowInfoBar(string message, params (string Action, Action OnClick)[] actions)
    {
        // Actions are rebuilt per announcement (Reload/Keep Mine, then Dismiss):
        // stale buttons off.
        foreach (var old in _infoBar.Controls.OfType<Button>().ToList())
        {
            old.Dispose();
        }
        var dark = IsDarkTheme;
        _infoBar.BackColor = dark ? Color.FromArgb(45, 38, 15) : Color.FromArgb(255, 248, 197);
        _infoText.ForeColor = dark ? Color.FromArgb(230, 237, 243) : Color.FromArgb(31, 35, 40);
        _infoBar.Padding = new Padding(LogicalToDeviceUnits(8), LogicalToDeviceUnits(4), LogicalToDeviceUnits(8), LogicalToDeviceUnits(4));
        _infoText.Margin = new Padding(0, LogicalToDeviceUnits(7), LogicalToDeviceUnits(MaxFolderDepth), 0);
        _infoText.Text = message;
        foreach (var (action, onClick) in actions)
        {
            var button = new Button { Text = action, AutoSize = true, UseVisualStyleBackColor = true };
            button.Click += (_, _) => onClick();
            _infoBar.Controls.Add(button);
        }
        SlideBar(_infoAnimation, _infoBar, true);
    }

    private void HideInfoBar() => SlideBar(_infoAnimation, _infoBar, false);

    private void DisposeDocumentWatching()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _diskTimer.Dispose();
    }

    private static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path);

    /// <summary>Edit ▸ Paste, extended: pasted images (screenshots, copied
    /// pictures, image files) go under the document's images folder; anything
    /// else — paths, text — pastes as usual.</summary>
    private void PasteIntoEditor()
    {
        try
        {
            // Text comes first, so a clipboard carrying text alongside a picture pastes the text.
            // File lists come before bitmaps.
            if (Clipboard.ContainsText())
            {
                _editor.Paste();
                return;
            }
            if (Clipboard.ContainsFileDropList())
            {
                InsertFiles(Clipboard.GetFileDropList());
                return;
            }
            if (ClipboardPng() is { } png)
            {
                InsertImageData(png);
                return;
            }
        }
        catch (ExternalException)
        {
            // Clipboard momentarily unreadable.
        }
        // Reached when no format matched or the clipboard threw; a plain paste.
        _editor.Paste();
    }

    /// <summary>PNG bytes off the clipboard: its own PNG payload if it has
    /// one, otherwise the bitmap re-encoded — how screenshots and most
    /// in-app copies carry pictures.</summary>
    private static byte[]? ClipboardPng()
    {
        // The PNG payload's own bytes are preferred over re-encoding the bitmap.
        if (Clipboard.GetData("PNG") is MemoryStream data)
        {
            return data.ToArray();
        }
        if (!Clipboard.ContainsImage())
        {
            return null;
        }
        using var image = Clipboard.GetImage();
        if (image == null)
        {
            return null;
        }
        using var stream = new MemoryStream();
        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        return stream.ToArray();
    }

    /// <summary>Shared gate for actions that store files next to a document:
    /// offers (and runs) Save As if there's no document path yet, so the
    /// images folder has somewhere to live.</summary>
    private bool EnsureSavedForImages()
    {
        if (_path != null)
        {
            return true;
        }
        // Save As runs only after OK. A cancelled dialog or a failed save returns false.
        return MessageBox.Show(this,
                "Save this document first, so the image can be stored in an \"images\" folder next to it.",
                "Markdown Reader", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK
            && SaveAs();
    }

    private string ImagesFolder => Path.Combine(BaseDir, "images");

    /// <summary>A path in <paramref name="folder"/> for <paramref name="name"/>
    /// that doesn't already exist (counter suffix).</summary>
    private static string UniquePath(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        // "a.png" taken gives "a-2.png", then "a-3.png". A folder with that name counts as taken
        // too.
        var counter = 2;
        while (File.Exists(path) || Directory.Exists(path))
        {
            path = Path.Combine(folder, $"{stem}-{counter}{extension}");
            counter++;
        }
        return path;
    }

    /// <summary>Stores pasted picture bytes under the document's images folder
    /// as <c>{Document}-{Moment}.png</c> and inserts the Markdown with a
    /// relative path.</summary>
    private void InsertImageData(byte[] png)
    {
        if (!EnsureSavedForImages())
        {
            return;
        }
        // After the gate, _path is set: it was already set, or Save As set it.
        var stem = Path.GetFileNameWithoutExtension(_path!);
        var now = DateTime.Now;
        // The invariant culture fixes digits and calendar in the name. Two pastes in the same
        // second get a counter from UniquePath.
        var name = $"{stem}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}.png";
        string saved;
        try
        {
            Directory.CreateDirectory(ImagesFolder);
            saved = UniquePath(ImagesFolder, name);
            // No BOM, no decoration — the file is the pictures' own bytes.
            File.WriteAllBytes(saved, png);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileError("Couldn't save the pasted image.", ex);
            return;
        }
        // The Markdown is inserted only after the image was written.
        _edit.InsertAtCaret("![](" + MarkdownEditingBase.MarkdownPath(saved, _path!) + ")");
    }

}
