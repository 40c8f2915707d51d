/*
 * Turns dropped or chosen files into Markdown links, handles drag-and-drop of text inside the
 * editor, runs the find bar's replace commands, exports the rendered document to PDF, branded PDF,
 * HTML and Word, prepares it as an email, and builds the sidebar. File exports go through
 * RunExportAsync, which wraps RunGuardedAsync; email goes through RunGuardedAsync directly. Both
 * share the _exporting flag, so a second export or email started while one runs is ignored. The
 * rendered HTML and the title are read from the web view by script. Drag state lives in
 * _dragFromEditor from DragEnter until DragDrop or DragLeave.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace MarkdownReader;

partial class MainForm
{
    /// <summary>
    /// Builds one Markdown link per path and inserts them joined by CRLF, either at the given
    /// position or, when it is null, at the current caret. Images outside BaseDir are copied into
    /// ImagesFolder under a unique name, and the link points at the copy. Other files are linked
    /// where they are. Square brackets are stripped from the link text because they would end the
    /// label early.
    /// </summary>
    private void InsertFiles(StringCollection files, int? position)
    {
        List<string> paths = files.Cast<string>().Where(p => !string.IsNullOrEmpty(p)).ToList();
        if (paths.Count == 0)
            return;
        // If EnsureSavedForImages returns false, the whole insert stops, including any files that
        // are not images.
        if (paths.Any(IsImageFile) && !EnsureSavedForImages())
            return;

        var links = new List<string>();
        try
        {
            foreach (string path in paths)
            {
                if (IsImageFile(path))
                {
                    string target = path;
                    // An image that already sits under BaseDir is linked in place and not copied.
                    if (!IsInside(Path.GetFullPath(path), BaseDir))
                    {
                        Directory.CreateDirectory(ImagesFolder);
                        target = UniquePath(ImagesFolder, Path.GetFileName(path));
                        File.Copy(path, target);
                    }
                    string alt = Path.GetFileNameWithoutExtension(path).Replace("[", "").Replace("]", "");
                    links.Add($"![{alt}]({MarkdownEditingBase.MarkdownPath(target, _path)})");
                }
                else
                {
                    // Trailing separators are trimmed first, so a dropped folder such as
                    // "C:\docs\" is named "docs" and not an empty string.
                    string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)).Replace("[", "").Replace("]", "");
                    links.Add($"[{name}]({MarkdownEditingBase.MarkdownPath(path, _path)})");
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // A failed copy ends the loop. Links built before the failure are still inserted, but
            // the failing file and any after it are dropped.
            ShowFileError("Couldn't copy the image into the document's \"images\" folder.", ex);
            if (links.Count == 0)
                return;
        }

        if (position is int at)
            _editor.SetEmptySelection(at);
        _editor.Focus();
        _edit.InsertAtCaret(string.Join("\r\n", links));
    }

    private void ShowFileError(string message, Exception e)
    {
        MessageBox.Show(this, message + "\n\n" + e.Message, "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Wires the editor's drag events. _dragFromEditor is set when the focused editor has a
    /// selection equal to the dragged text, which is treated as a drag of its own selection. Such a
    /// drag may move rather than copy, and its caret is left alone during DragOver. Every drop or
    /// leave clears the flag.
    /// </summary>
    private void InitEditorDrop()
    {
        _editor.AllowDrop = true;
        _editor.DragEnter += (_, e) =>
        {
            _dragFromEditor = _editor.Focused && _editor.SelectionLength > 0
                && e.Data?.GetData(DataFormats.UnicodeText) is string text
                && text == _editor.SelectedText;
            e.Effect = DropEffect(e);
        };
        _editor.DragOver += (_, e) =>
        {
            e.Effect = DropEffect(e);
            // For drags from outside, the caret follows the mouse as a drop indicator; an
            // own-selection drag keeps its selection visible instead.
            if (e.Effect != DragDropEffects.None && !_dragFromEditor)
                _editor.SetEmptySelection(DropPosition(e));
        };
        _editor.DragDrop += (_, e) =>
        {
            IDataObject? data = e.Data;
            if (data == null || !Editing)
                return;

            int at = DropPosition(e);
            if (data.GetData(DataFormats.FileDrop) is string[] dropped)
            {
                var list = new StringCollection();
                list.AddRange(dropped);
                Activate();
                // The insert is posted with BeginInvoke so the drop handler returns to the drag
                // source first. InsertFiles can show message boxes, so the window is activated
                // before it runs.
                BeginInvoke(new Action(() => InsertFiles(list, at)));
                e.Effect = DragDropEffects.Copy;
            }
            else if (data.GetData(DataFormats.UnicodeText) is string text)
            {
                // Bit 8 of KeyState is the Ctrl key, which turns a drag of the editor's own
                // selection into a copy. Text dragged from outside is always copied.
                bool copy = !_dragFromEditor || (e.KeyState & 8) != 0;
                DropText(text, at, copy);
                e.Effect = DragDropEffects.Copy;
            }
            _dragFromEditor = false;
        };
        _editor.DragLeave += (_, _) => _dragFromEditor = false;
    }

    /// <summary>
    /// Checks in order. No edit mode or no data gives None, and files give Copy. Text gives Copy
    /// unless it is the editor's own selection, Ctrl is up and the source allows Move. Masking with
    /// AllowedEffect yields None when the source forbids copying.
    /// </summary>
    private DragDropEffects DropEffect(DragEventArgs e)
    {
        if (!Editing || e.Data == null)
            return DragDropEffects.None;
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
            return DragDropEffects.Copy & e.AllowedEffect;
        if (!e.Data.GetDataPresent(DataFormats.UnicodeText))
            return DragDropEffects.None;

        bool ctrl = (e.KeyState & 8) != 0;
        if (!_dragFromEditor || ctrl || (e.AllowedEffect & DragDropEffects.Move) == 0)
            return DragDropEffects.Copy & e.AllowedEffect;
        return DragDropEffects.Move;
    }

    private int DropPosition(DragEventArgs e)
    {
        Point client = _editor.PointToClient(new Point(e.X, e.Y));
        // The character index under the mouse is clamped to 0..TextLength, so an insert never
        // receives an out-of-range position.
        return Math.Clamp(_editor.CharPositionFromPoint(client.X, client.Y), 0, _editor.TextLength);
    }

    /// <summary>
    /// Line endings are normalised to CRLF. CRLF is first collapsed to LF, so existing pairs don't
    /// become CR CR LF. A move dropped inside its own selection, or at either edge of it, does
    /// nothing. All edits form one undo step.
    /// </summary>
    private void DropText(string text, int at, bool copy)
    {
        text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        int start = _editor.SelectionStart;
        int end = _editor.SelectionEnd;
        if (!copy && at >= start && at <= end)
            return;

        _editor.BeginUndoAction();
        try
        {
            if (copy)
            {
                _editor.InsertText(at, text);
            }
            else if (at > end)
            {
                // Inserting before deleting keeps start and end valid. Removing the selection
                // afterwards shifts the new text left by its length. For example, with selection
                // 2..5 dropped at 10, the text is inserted at 10, 2..5 is deleted, and the text
                // ends up starting at 7.
                _editor.InsertText(at, text);
                _editor.DeleteRange(start, end - start);
                at -= end - start;
            }
            else
            {
                // Here at is before start, so deleting the selection first leaves at unchanged.
                _editor.DeleteRange(start, end - start);
                _editor.InsertText(at, text);
            }
        }
        finally
        {
            _editor.EndUndoAction();
        }
        _editor.Focus();
        // Selects the dropped text at its final position.
        _editor.Select(at, text.Length);
    }

    /// <summary>
    /// Line breaks typed or pasted into the replace box are removed, so a replacement is always a
    /// single line.
    /// </summary>
    private string ReplaceText => _replaceBox.Text.Replace("\r", "").Replace("\n", "");

    /// <summary>
    /// Hooks the replace controls and returns them for the find bar: Enter replaces once and Escape
    /// hides the bar. The separator comes first so ShowReplaceItems can find it just before the
    /// label.
    /// </summary>
    private IEnumerable<ToolStripItem> BuildReplaceItems()
    {
        _replaceButton.Click += (_, _) => ReplaceOne();
        _replaceAllButton.Click += (_, _) => ReplaceAll();
        _replaceBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                ReplaceOne();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                _ = HideFindBarAsync();
            }
        };
        return new ToolStripItem[] { new ToolStripSeparator(), _replaceLabel, _replaceBox, _replaceButton, _replaceAllButton };
    }

    private void ShowReplaceItems(bool show)
    {
        foreach (ToolStripItem item in new ToolStripItem[] { _replaceLabel, _replaceBox, _replaceButton, _replaceAllButton })
            item.Visible = show;

        // The item just before the label is the separator from BuildReplaceItems, so it is shown
        // and hidden together with the replace controls.
        int index = _findBar.Items.IndexOf(_replaceLabel);
        if (index > 0)
            _findBar.Items[index - 1].Visible = show;
    }

    /// <summary>
    /// Finds ordinal, case-insensitive matches without overlaps, because each search resumes after
    /// the end of the previous match. For "aa" in "aaaa" it returns 0 and 2, not 1. An empty query
    /// returns an empty list.
    /// </summary>
    private List<int> EditorMatches(string query)
    {
        string text = _editor.Text;
        var matches = new List<int>();
        if (query.Length > 0)
        {
            int i = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            while (i >= 0)
            {
                matches.Add(i);
                i = text.IndexOf(query, i + query.Length, StringComparison.OrdinalIgnoreCase);
            }
        }
        return matches;
    }

    /// <summary>
    /// Replaces only when the current selection is exactly a case-insensitive match, then puts the
    /// caret after the replacement. It always hands off to FindInEditor afterwards, so a press with
    /// no matching selection only searches.
    /// </summary>
    private void ReplaceOne()
    {
        string query = FindText;
        if (!_findInEditor || !Editing || query.Length == 0)
            return;

        _findQuery = query;
        if (_editor.SelectionLength == query.Length &&
            string.Equals(_editor.SelectedText, query, StringComparison.OrdinalIgnoreCase))
        {
            int start = _editor.SelectionStart;
            _editor.ReplaceRange(start, query.Length, ReplaceText);
            _editor.SetEmptySelection(start + ReplaceText.Length);
        }
        FindInEditor(query, 0);
    }

    /// <summary>
    /// Replaces every match as one undo step, working from the last match to the first. That way a
    /// replacement of a different length never shifts the offsets still to be used. For example,
    /// with "ab" at 0 and 10 replaced by "xyz", doing 10 first leaves 0 correct.
    /// </summary>
    private void ReplaceAll()
    {
        string query = FindText;
        if (!_findInEditor || !Editing || query.Length == 0)
            return;

        _findQuery = query;
        List<int> matches = EditorMatches(query);
        if (matches.Count == 0)
        {
            SetFindCount(0, 0);
            return;
        }

        string replacement = ReplaceText;
        _editor.BeginUndoAction();
        try
        {
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                _editor.SetTargetRange(matches[i], matches[i] + query.Length);
                _editor.ReplaceTarget(replacement);
            }
        }
        finally
        {
            _editor.EndUndoAction();
        }
        // Reports the count with culture-specific digit grouping, for example "Replaced 1,234".
        _findCount.Text = matches.Count == 1
            ? "Replaced 1"
            : string.Format(CultureInfo.CurrentCulture, "Replaced {0:N0}", matches.Count);
    }

    /// <summary>
    /// The folder is created on every read, so callers can write into it at once.
    /// </summary>
    private static string ExportTempFolder
    {
        get
        {
            string folder = Path.Combine(Path.GetTempPath(), "MarkdownReader");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>
    /// A random GUID in hex keeps temp names distinct, and the caller's extension is kept on the
    /// name.
    /// </summary>
    private static string TempFile(string extension)
        => Path.Combine(ExportTempFolder, Guid.NewGuid().ToString("N") + extension);

    /// <summary>
    /// Suggests the display name with the new extension in the document's folder. Returns null when
    /// the dialog is cancelled.
    /// </summary>
    private string? AskExportPath(string title, string filter, string extension)
    {
        using var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            FileName = Path.GetFileNameWithoutExtension(DisplayName) + extension,
            InitialDirectory = BaseDir,
            OverwritePrompt = true,
        };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }

    /// <summary>
    /// Shared gate for exports and email. It does nothing while another run is active or the web
    /// view is not ready. Any exception from the action is shown as a warning instead of being
    /// propagated. IsDisposed is checked because the form can close during the await.
    /// </summary>
    private async Task RunGuardedAsync(string failure, Func<Task> action)
    {
        if (_exporting || !_ready)
            return;

        _exporting = true;
        UseWaitCursor = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            if (!IsDisposed)
                MessageBox.Show(this, failure + "\n\n" + ex.Message, "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            _exporting = false;
            if (!IsDisposed)
                UseWaitCursor = false;
        }
    }

    /// <summary>
    /// The writer fills a temp file, which is then moved over the chosen path with overwrite, so a
    /// failed write never touches an existing file. The finally block removes the temp file if the
    /// move didn't happen.
    /// </summary>
    private Task RunExportAsync(string path, Func<string, Task> write)
    {
        return RunGuardedAsync("Couldn't export \"" + Path.GetFileName(path) + "\".", async () =>
        {
            string temp = TempFile(Path.GetExtension(path));
            try
            {
                await write(temp);
                File.Move(temp, path, true);
            }
            finally
            {
                DeleteQuietly(temp);
            }
        });
    }

    /// <summary>
    /// Ignores only I/O and access errors; any other exception still propagates.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The script returns the text of the first level-1 entry from window.mdOutline, or an empty
    /// string when that function is absent. A blank result falls back to the display name without
    /// its extension.
    /// </summary>
    private async Task<string> DocumentTitleAsync()
    {
        string heading = await ScriptStringAsync("(function(){var o=window.mdOutline?window.mdOutline():[];for(var i=0;i<o.length;i++){if(o[i].level===1){return o[i].text;}}return '';})()");
        return heading.Trim().Length > 0 ? heading.Trim() : Path.GetFileNameWithoutExtension(DisplayName);
    }

    private Task<string> ContentHtmlAsync()
        => ScriptStringAsync("window.mdContentHTML ? window.mdContentHTML() : ''");

    /// <summary>
    /// Backgrounds are printed so themed colours appear in the PDF, and the browser's own header
    /// and footer are turned off.
    /// </summary>
    private CoreWebView2PrintSettings PrintSettings()
    {
        CoreWebView2PrintSettings settings = _webView.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        return settings;
    }

    /// <summary>
    /// The WebView2 call reports failure by returning false. That is turned into an IOException so
    /// RunGuardedAsync shows it.
    /// </summary>
    private async Task PrintToPdfAsync(string path, CoreWebView2PrintSettings settings)
    {
        if (!await _webView.CoreWebView2.PrintToPdfAsync(path, settings))
            throw new IOException("The page couldn't be printed to PDF.");
    }

    private async Task ExportPdfAsync()
    {
        if (!_ready)
            return;
        string? path = AskExportPath("Export as PDF", "PDF document (*.pdf)|*.pdf", ".pdf");
        if (path == null)
            return;
        await RunExportAsync(path, temp => PrintToPdfAsync(temp, PrintSettings()));
    }

    /// <summary>
    /// When no branding is configured, three choices are offered: Set Up opens the branding
    /// settings and then stops without exporting, Export Anyway continues, and Cancel stops.
    /// Checking _exporting first avoids showing dialogs for an export that RunGuardedAsync would
    /// ignore.
    /// </summary>
    private async Task ExportBrandedPdfAsync()
    {
        if (!_ready || _exporting)
            return;

        if (!AppSettings.BrandConfigured)
        {
            var setUp = new TaskDialogButton("Set Up Branding…", true, true);
            var exportAnyway = new TaskDialogButton("Export Anyway", true, true);
            var page = new TaskDialogPage
            {
                Caption = "Markdown Reader",
                Heading = "No branding is set up yet",
                Text = "Add your organization's name, logo, colour and footer in Options ▸ Branding, and they'll appear on the cover and on every page.",
                Icon = TaskDialogIcon.Information,
            };
            page.Buttons.Add(setUp);
            page.Buttons.Add(exportAnyway);
            page.Buttons.Add(TaskDialogButton.Cancel);
            page.DefaultButton = setUp;

            TaskDialogButton result = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
            if (result == setUp)
                SettingsForm.ShowShared(this, "Branding");
            if (result != exportAnyway)
                return;
        }

        string? path = AskExportPath("Export Branded PDF", "PDF document (*.pdf)|*.pdf", ".pdf");
        if (path == null)
            return;

        string title = await DocumentTitleAsync();
        string? logo = AppSettings.BrandLogoPath;
        var brand = new PdfBrand(AppSettings.BrandOrganization, logo, AppSettings.BrandAccent, title,
            AppSettings.BrandFooter, AppSettings.BrandCoverPage, AppSettings.BrandHeader, AppSettings.BrandPageNumbers);
        await RunExportAsync(path, temp => WriteBrandedPdfAsync(temp, brand, logo));
    }

    /// <summary>
    /// The logo is embedded as a base64 data URL. Its MIME type comes from the extension: svg and
    /// jpg/jpeg are recognised, and anything else is labelled PNG. An unreadable logo leaves the
    /// URL empty instead of failing.
    /// </summary>
    private static string BrandJson(string? logo)
    {
        string logoDataUrl = "";
        if (logo != null)
        {
            try
            {
                string mime = Path.GetExtension(logo).ToLowerInvariant() switch
                {
                    ".svg" => "image/svg+xml",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    _ => "image/png",
                };
                logoDataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(logo));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["organization"] = AppSettings.BrandOrganization,
            ["logoDataURL"] = logoDataUrl,
            ["accent"] = AppSettings.BrandAccent,
            ["contact"] = AppSettings.BrandContact,
            ["footer"] = AppSettings.BrandFooter,
            ["coverPage"] = AppSettings.BrandCoverPage,
        });
    }

    /// <summary>
    /// Writes a standalone page with the theme class from the Style setting, the app CSS, then the
    /// user's override CSS so it wins, and the rendered content inside an article. The title is
    /// HTML-encoded and the content is inserted as is. The file is UTF-8 without a BOM.
    /// </summary>
    private async Task ExportHtmlAsync()
    {
        if (!_ready)
            return;
        string? path = AskExportPath("Export as HTML", "Web page (*.html)|*.html", ".html");
        if (path == null)
            return;

        await RunExportAsync(path, async temp =>
        {
            string content = await ContentHtmlAsync();
            string title = WebUtility.HtmlEncode(await DocumentTitleAsync());
            string html = $"<!DOCTYPE html>\n<html class=\"theme-{WebUtility.HtmlEncode(AppSettings.Style)}\">\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>{title}</title>\n<style>\n{Css}\n</style>\n<style>\n{UserOverrideCss()}\n</style>\n</head>\n<body>\n<article class=\"markdown-body\">\n{content}\n</article>\n</body>\n</html>";
            await File.WriteAllTextAsync(temp, html, new UTF8Encoding(false));
        });
    }

    /// <summary>
    /// Uses the content with its images, and builds the document through Task.Run so the work is
    /// done off the UI thread.
    /// </summary>
    private async Task ExportWordAsync()
    {
        if (!_ready)
            return;
        string? path = AskExportPath("Export as Word", "Word document (*.docx)|*.docx", ".docx");
        if (path == null)
            return;

        await RunExportAsync(path, async temp =>
        {
            string content = await ContentHtmlWithImagesAsync();
            string title = await DocumentTitleAsync();
            await Task.Run(() => WordExport.WriteAsync(content, title, temp));
        });
    }

    /// <summary>
    /// Gathers the rendered HTML with images, the plain text and the title. ExportHtml.ForEmail
    /// splits the HTML into markup and inline images on the thread pool. EmlMessage.Formatted then
    /// builds the message that OpenEmail hands to the mail app.
    /// </summary>
    private Task EmailFormattedAsync()
    {
        return RunGuardedAsync("Couldn't prepare the email.", async () =>
        {
            string content = await ContentHtmlWithImagesAsync();
            string plain = await ScriptStringAsync(DocumentTextJs);
            string title = await DocumentTitleAsync();
            (string html, List<ExportHtml.InlineImage> images) = await Task.Run(() => ExportHtml.ForEmail(content));
            OpenEmail(EmlMessage.Formatted(title, html, images, plain), title);
        });
    }

    /// <summary>
    /// Prints to a temp PDF, reads its bytes and deletes the file in finally, even when printing
    /// fails. The bytes are attached under the display name with a .pdf extension.
    /// </summary>
    private Task EmailPdfAsync()
    {
        return RunGuardedAsync("Couldn't prepare the email.", async () =>
        {
            string title = await DocumentTitleAsync();
            string pdf = TempFile(".pdf");
            byte[] bytes;
            try
            {
                await PrintToPdfAsync(pdf, PrintSettings());
                bytes = await File.ReadAllBytesAsync(pdf);
            }
            finally
            {
                DeleteQuietly(pdf);
            }
            string fileName = Path.GetFileNameWithoutExtension(DisplayName) + ".pdf";
            OpenEmail(EmlMessage.WithAttachment(title, title + " is attached as a PDF.", fileName, "application/pdf", bytes), title);
        });
    }

    /// <summary>
    /// Writes the message as an .eml file in an Email subfolder and opens it through its shell
    /// association. Files older than one day are removed first, while newer ones are kept.
    /// </summary>
    private void OpenEmail(string message, string title)
    {
        string folder = Path.Combine(ExportTempFolder, "Email");
        Directory.CreateDirectory(folder);
        foreach (string old in Directory.EnumerateFiles(folder, "*.eml"))
        {
            if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1))
                DeleteQuietly(old);
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become underscores, so on Windows "Q1: Plan?"
        // becomes "Q1_ Plan_". The name is capped at 80 characters, falls back to "Document" when
        // empty, and is made unique.
        string name = string.Concat(title.Select(c => invalid.Contains(c) ? '_' : c)).Trim();
        name = name.Length == 0 ? "Document" : name.Substring(0, Math.Min(80, name.Length));
        string file = UniquePath(folder, name + ".eml");
        File.WriteAllText(file, message, Encoding.ASCII);
        try
        {
            // A Win32Exception here means no app is associated with .eml files, which is reported
            // as a hint rather than an error.
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this, "No email app is set up to open email files (.eml). Set a default mail app such as Outlook, or use Export as PDF and attach the file yourself.", "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// Creates the Outline, Files and Search tabs and wires their lists and timers. Each button's
    /// index matches its page's position in _tabPages.
    /// </summary>
    private void BuildSidebar()
    {
        string[] names = { "Outline", "Files", "Search" };
        for (int i = 0; i < names.Length; i++)
        {
            // The loop variable is shared across iterations, so the lambda captures this copy;
            // without it every button would select tab 3.
            int tab = i;
            _tabButtons[i] = new ToolStripButton(names[i]) { DisplayStyle = ToolStripItemDisplayStyle.Text };
            _tabButtons[i].Click += (_, _) => SelectSidebarTab(tab, true);
        }
        _sidebarTabs.Items.AddRange(_tabButtons);

        _filesPage.Controls.Add(_fileTree);
        _filesPage.Controls.Add(_folderLabel);
        _searchPage.Controls.Add(_searchResults);
        _searchPage.Controls.Add(_searchStatus);
        _searchPage.Controls.Add(_searchBox);
        _tabPages = new Control[] { _outlineList, _filesPage, _searchPage };
        _sidebar.Controls.AddRange(_tabPages);
        _sidebar.Controls.Add(_sidebarTabs);
        UpdateSidebarMetrics();

        _outlineList.FontChanged += (_, _) => UpdateSidebarMetrics();
        _outlineList.DrawItem += DrawOutlineItem;
        _outlineList.MouseClick += (_, e) => GoToHeading(_outlineList.IndexFromPoint(e.Location));
        _outlineList.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            GoToHeading(_outlineList.SelectedIndex);
        };

        _fileTree.NodeMouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left && e.Node?.Tag is FileNode node && node.IsFile)
                OpenFromSidebar(node.Path);
        };
        _fileTree.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter && _fileTree.SelectedNode?.Tag is FileNode node && node.IsFile)
            {
                e.SuppressKeyPress = true;
                OpenFromSidebar(node.Path);
            }
        };
        // _expandedDirs tracks expanded folders by path, added on expand and removed on collapse.
        _fileTree.AfterExpand += (_, e) =>
        {
            if (e.Node?.Tag is FileNode node && !node.IsFile)
                _expandedDirs.Add(node.Path);
        };
        _fileTree.AfterCollapse += (_, e) =>
        {
            if (e.Node?.Tag is FileNode node && !node.IsFile)
                _expandedDirs.Remove(node.Path);
        };
        // The timer fires once, since it stops itself, then marks the tree stale and refreshes it
        // through EnsureSidebarContent.
        _folderTimer.Tick += (_, _) =>
        {
            _folderTimer.Stop();
            _treeStale = true;
            EnsureSidebarContent();
        };

        // Each keystroke restarts the timer, so the search runs only after typing pauses, while
        // Enter runs it at once.
        _searchBox.TextChanged += (_, _) =>
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        };
        _searchBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            RunSidebarSearch();
        };
        _searchTimer.Tick += (_, _) => RunSidebarSearch();
        _searchResults.DrawItem += DrawSearchHit;
        _searchResults.MouseClick += (_, e) => OpenSearchHit(_searchResults.IndexFromPoint(e.Location));
        _searchResults.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            e.SuppressKeyPress = true;
            OpenSearchHit(_searchResults.SelectedIndex);
        };

        // The width is saved in 96-DPI units, so 300 px at 144 DPI is stored as 200. It is not
        // saved during animation, before layout or while collapsed.
        _outer.SplitterMoved += (_, _) =>
        {
            if (_sidebarLaidOut && !_sidebarAnimating && !_outer.Panel1Collapsed)
                AppSettings.SidebarWidth = (int)Math.Round(_outer.SplitterDistance * 96d / DeviceDpi);
        };
    }

    /// <summary>
    /// Row heights come from the font height plus padding scaled to the DPI. Search rows hold two
    /// lines of text. Both are capped at 255, the largest item height a WinForms ListBox accepts.
    /// This runs again whenever the outline font changes.
    /// </summary>
    private void UpdateSidebarMetrics()
    {
        int height = _outlineList.Font.Height;
        _outlineList.ItemHeight = Math.Min(255, height + LogicalToDeviceUnits(6));
        _searchResults.ItemHeight = Math.Min(255, 2 * height + LogicalToDeviceUnits(8));
        _folderLabel.Height = _searchStatus.Height = height + LogicalToDeviceUnits(8);

        var padding = new Padding(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(6), 0);
        _searchStatus.Padding = padding;
        _folderLabel.Padding = padding;
    }
}
