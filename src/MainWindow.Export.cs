/*
 * Handles what the editor window does around the document: it reloads text changed on disk while
 * keeping the caret and scroll position, and shows an info bar with action buttons. It also
 * handles editor keys and file drops, copies pasted or dropped images into an "images" folder
 * beside the saved document and links them as Markdown, replaces text in the editor, and prints or
 * exports the rendered page as PDF, branded PDF, HTML, Word or email. Image insertion needs a
 * saved document, so EnsureSavedForImagesAsync offers Save As first. Exports go through
 * RunGuardedAsync, which allows one at a time; file exports write to a private cache file and then
 * copy it over the chosen path. Actions are stored by name in _actions, and their shortcut pairs
 * are collected in _shortcuts.
 */
using System.Text.Json;
using Gdk;
using Gtk;

namespace MarkdownReader;

internal sealed partial class MainWindow
{
    // ---------- disk changes ----------

    /// <summary>Loads <paramref name="raw"/> into the editor in place.</summary>
    /// <remarks>The cursor and the scroll position stay put, where the text still has them.</remarks>
    private void ReloadInPlace(string raw, Author author)
    {
        RecordDiskChange(raw, author);
        // The first visible line and the caret are captured before SetDocumentText so they can be
        // restored on the new text afterwards.
        var line = _editor.FirstVisibleLine;
        var caret = _editor.Caret;
        SetDocumentText(raw);
        _declinedDiskText = null;
        // The old caret is clamped to the new length and the selection collapsed. For example, a
        // caret at 500 in text that is now 300 characters long lands at 300.
        _editor.SetEmptySelection(Math.Min(caret, _editor.TextLength));
        _editor.ScrollToLine(line);
        // The render is started without being awaited.
        LiveRenderAsync();
    }

    /// <summary>
    /// Each (Label, Click) pair becomes one button that calls its callback. The buttons do not hide
    /// the bar themselves.
    /// </summary>
    private void ShowInfoBar(string message, params (string Label, System.Action Click)[] actions)
    {
        while (_infoButtons.GetFirstChild() is { } child) _infoButtons.Remove(child);
        _infoText.SetLabel(message);
        foreach (var (label, onClick) in actions)
        {
            var button = Button.NewWithLabel(label);
            button.OnClicked += (_, _) => onClick();
            _infoButtons.Append(button);
        }
        _infoBar.SetRevealChild(true);
    }

    private void HideInfoBar() => _infoBar.SetRevealChild(false);

    private void DisposeDocumentWatching()
    {
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        // The timer is stopped but kept, while the watcher is disposed and cleared.
        _diskTimer?.Stop();
    }

    // ---------- images ----------

    private static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()) && File.Exists(path);

    /// <summary>
    /// Both controllers use the capture phase, so they see keys and drops before the editor view
    /// does. Returning true consumes the event, and returning false lets the view handle it
    /// normally. When not Editing, nothing is intercepted.
    /// </summary>
    private void InitEditorInput()
    {
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (sender, e) =>
        {
            // Only Ctrl, Shift, Alt and Super are kept, so lock states such as Caps Lock or Num
            // Lock in e.State do not stop a match.
            var mods = e.State & (ModifierType.ControlMask | ModifierType.ShiftMask
                                | ModifierType.AltMask | ModifierType.SuperMask);
            if (!Editing) return false;
            switch (e.Keyval)
            {
                // TableCommand's result decides whether Tab is consumed. When it returns false,
                // the view handles Tab itself.
                case Gdk.Constants.KEY_Tab when mods == 0:
                    return _edit.TableCommand(TableOp.NextCell);
                // ISO_Left_Tab is included because many layouts report Shift+Tab under that key
                // value.
                case Gdk.Constants.KEY_Tab or Gdk.Constants.KEY_ISO_Left_Tab
                    when mods == ModifierType.ShiftMask:
                    return _edit.TableCommand(TableOp.PrevCell);
                case Gdk.Constants.KEY_Return or Gdk.Constants.KEY_KP_Enter when mods == 0:
                    return _edit.ContinueList();
                // Ctrl+V is taken over only when the clipboard holds an image or files. Plain text
                // pastes go through the view. The paste runs unawaited, and the key is consumed at
                // once.
                case Gdk.Constants.KEY_v or Gdk.Constants.KEY_V when mods == ModifierType.ControlMask:
                    if (!ClipboardHelper.HasImageOrFiles(Window)) return false;
                    PasteIntoEditorAsync();
                    return true;
                default:
                    return false;
            }
        };
        _editor.View.AddController(keys);

        var drop = DropTarget.New(FileList.GetGType(), DragAction.Copy);
        drop.SetPropagationPhase(PropagationPhase.Capture);
        drop.OnDrop += (sender, e) =>
        {
            if (!Editing) return false;
            var files = ClipboardHelper.FilesOf(e.Value);
            if (files.Count == 0) return false;
            // The text offset is taken from the drop coordinates now. The copy is deferred to an
            // idle callback so the drop handler can return first. The callback returns false, so
            // it runs once.
            var at = _editor.PositionAt(e.X, e.Y);
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { _ = InsertFilesAsync(files, at); return false; });
            return true;
        };
        _editor.View.AddController(drop);
    }

    /// <summary>
    /// Files on the clipboard win over image data, and image data wins over text. When neither
    /// yields anything, the view's own "clipboard.paste" action runs instead.
    /// </summary>
    private async Task PasteIntoEditorAsync()
    {
        if (!ClipboardHelper.HasImageOrFiles(Window))
        {
            _editor.View.ActivateAction("clipboard.paste", null);
            return;
        }
        var files = await ClipboardHelper.ReadFilesAsync(Window);
        if (files.Count > 0) { await InsertFilesAsync(files); return; }
        var png = await ClipboardHelper.ReadPngAsync(Window);
        if (png is not null) await InsertImageDataAsync(png);
        else _editor.View.ActivateAction("clipboard.paste", null);
    }

    /// <summary>
    /// Returns true at once for a document with a path. Otherwise it asks, and returns false if the
    /// user declines or SaveAsAsync returns false.
    /// </summary>
    private async Task<bool> EnsureSavedForImagesAsync()
    {
        if (_path is not null) return true;
        var save = await Dialogs.ConfirmAsync(Window, "Save the document first",
            "Save this document first, so the image can be stored in an \"images\" folder next to it.",
            "Save…");
        return save && await SaveAsAsync();
    }

    private string ImagesFolder => Path.Combine(BaseDir, "images");

    /// <summary>
    /// Appends -2, -3 and so on before the extension until no file or directory has the name. With
    /// photo.png and photo-2.png present, "photo.png" gives photo-3.png.
    /// </summary>
    private static string UniquePath(string folder, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        var path = Path.Combine(folder, name);
        for (var n = 2; File.Exists(path) || Directory.Exists(path); n++)
            path = Path.Combine(folder, $"{stem}-{n}{extension}");
        return path;
    }

    private async Task InsertImageDataAsync(byte[] png)
    {
        if (!await EnsureSavedForImagesAsync()) return;
        var stem = Path.GetFileNameWithoutExtension(_path!);
        // The file name is the document's stem, a hyphen and the local time in yyyyMMdd-HHmmss
        // form. Two pastes in the same second are kept apart by UniquePath.
        var fileName = $"{stem}-{DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)}.png";
        string target;
        try
        {
            Directory.CreateDirectory(ImagesFolder);
            target = UniquePath(ImagesFolder, fileName);
            File.WriteAllBytes(target, png);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't save the pasted image.", e.Message);
            return;
        }
        // The link has empty alt text. Its path is whatever MarkdownPath builds from the image
        // path and the document path.
        _edit.InsertAtCaret("![](" + MarkdownEditingBase.MarkdownPath(target, _path!) + ")");
    }

    /// <summary>
    /// Every path that File.Exists accepts is copied, whatever its extension; directories and
    /// missing paths are skipped. A position of null is passed on to InsertAt unchanged.
    /// </summary>
    private async Task InsertFilesAsync(IReadOnlyList<string> paths, int? position = null)
    {
        if (!await EnsureSavedForImagesAsync()) return;
        try
        {
            Directory.CreateDirectory(ImagesFolder);
            var inserted = new List<string>();
            foreach (var source in paths)
            {
                if (!File.Exists(source)) continue;
                var destination = UniquePath(ImagesFolder, Path.GetFileName(source));
                File.Copy(source, destination);
                inserted.Add("![](" + MarkdownEditingBase.MarkdownPath(destination, _path!) + ")");
            }
            // Links are inserted only after all copies succeed, separated by a blank line. If a
            // copy throws partway, earlier copies stay in the folder but no text is inserted.
            if (inserted.Count > 0)
                _edit.InsertAt(position, string.Join("\n\n", inserted));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't copy the image(s).", e.Message);
        }
    }

    // ---------- find and replace ----------

    /// <summary>What the replace box holds, with the same single-line rule as the find box.</summary>
    private string ReplaceText => _replaceBox.GetText().Replace("\r", "").Replace("\n", "");

    /// <summary>The editor's items: separator, and the replace box/Replace/All.</summary>
    private Widget BuildReplaceItems()
    {
        _replaceItems.Append(Gtk.Separator.New(Orientation.Vertical));
        _replaceBox.SetPlaceholderText("Replace with");
        _replaceBox.SetSizeRequest(180, -1);
        // Enter in the replace box does the same as the Replace button.
        _replaceBox.OnActivate += (_, _) => ReplaceOne();
        var keys = EventControllerKey.New();
        keys.SetPropagationPhase(PropagationPhase.Capture);
        keys.OnKeyPressed += (_, e) =>
        {
            // Escape is caught in the capture phase so it closes the find bar rather than reaching
            // the entry. Other keys pass through.
            if (e.Keyval != Gdk.Constants.KEY_Escape) return false;
            HideFindBarAsync();
            return true;
        };
        _replaceBox.AddController(keys);
        _replaceItems.Append(_replaceBox);
        _replaceItems.Append(TextButton("Replace",
            "Replace this match and find the next (Enter)", ReplaceOne));
        _replaceItems.Append(TextButton("All", "Replace all matches", ReplaceAll));
        return _replaceItems;
    }

    private void ShowReplaceItems(bool show) => _replaceItems.SetVisible(show);

    /// <summary>Offsets of every case-insensitive match of <paramref name="query"/>.</summary>
    private List<int> EditorMatches(string query)
    {
        var text = _editor.Text;
        var offsets = new List<int>();
        // An empty query returns an empty list, because IndexOf would otherwise match an empty
        // string at every offset.
        if (query.Length > 0)
        {
            var offset = text.IndexOf(query, StringComparison.OrdinalIgnoreCase);
            while (offset >= 0)
            {
                offsets.Add(offset);
                // The search resumes after the end of each match, so matches never overlap. For
                // example, "aa" in "aaaa" gives 0 and 2.
                offset = text.IndexOf(query, offset + query.Length, StringComparison.OrdinalIgnoreCase);
            }
        }
        return offsets;
    }

    /// <summary>Replaces the match under the selection, then jumps to the next one.</summary>
    private void ReplaceOne()
    {
        var query = FindText;
        if (!_findInEditor || !Editing || query.Length == 0) return;
        _findQuery = query;
        // Text is replaced only when the selection is exactly a case-insensitive match of the
        // query. Otherwise the call only moves to a match.
        if (_editor.SelectionLength == query.Length
            && string.Equals(_editor.SelectedText, query, StringComparison.OrdinalIgnoreCase))
        {
            var at = _editor.SelectionStart;
            _editor.ReplaceRange(at, query.Length, ReplaceText);
            // The caret is put after the inserted text so the following search starts past it.
            _editor.SetEmptySelection(at + ReplaceText.Length);
        }
        FindInEditor(query, 0);
    }

    /// <summary>Replaces every match of the find box, as one undo step.</summary>
    private void ReplaceAll()
    {
        var query = FindText;
        if (!_findInEditor || !Editing || query.Length == 0) return;
        _findQuery = query;
        var matches = EditorMatches(query);
        if (matches.Count == 0) { SetFindCount(0, 0); return; }
        // All (offset, length) pairs are computed from the text before any change and handed to
        // the editor in one call.
        _editor.ReplaceAll(matches.Select(m => (m, query.Length)).ToList(), ReplaceText);
        // N0 groups digits in the current culture, so 1234 matches show as "Replaced 1,234" in
        // English.
        _findCount.SetLabel(matches.Count == 1 ? "Replaced 1" : $"Replaced {matches.Count:N0}");
    }

    // ---------- printing and exporting ----------

    private static string ExportTempFolder
    {
        // EnsurePrivateFolder is called on every read of this property.
        get { var folder = Path.Combine(Xdg.CacheFolder, "export"); Xdg.EnsurePrivateFolder(folder); return folder; }
    }

    /// <summary>
    /// The GUID in "N" form is 32 hex digits with no hyphens, followed by the given extension.
    /// </summary>
    private static string TempFile(string extension) =>
        Path.Combine(ExportTempFolder, Guid.NewGuid().ToString("N") + extension);

    private Task<string?> AskExportPathAsync(string title, FileFilter filter, string extension) =>
        Dialogs.SaveFileAsync(Window, title, BaseDir,
            Path.GetFileNameWithoutExtension(DisplayName) + extension, [filter]);

    /// <summary>
    /// The extension check ignores case. "a.PDF" stays as it is, "a" becomes "a.pdf", and "a.txt"
    /// becomes "a.txt.pdf".
    /// </summary>
    private static string WithExtension(string path, string extension) =>
        Path.GetExtension(path).Equals(extension, StringComparison.OrdinalIgnoreCase)
            ? path : path + extension;

    /// <summary>Runs an export once at a time, with a busy cursor, and tells the user if it fails.</summary>
    private async Task RunGuardedAsync(string failure, Func<Task> action)
    {
        // A second request while one is running, or before _ready, returns silently. Any exception
        // from the action is shown to the user unless the window has closed, and the flag and
        // cursor are reset either way.
        if (_exporting || !_ready) return;
        _exporting = true;
        Window.SetCursorFromName("progress");
        try { await action(); }
        catch (Exception e) { if (!_closed) await Dialogs.InfoAsync(Window, failure, e.Message); }
        finally { _exporting = false; if (!_closed) Window.SetCursorFromName(null); }
    }

    /// <summary>Writes an export to a temp file, then moves it to <paramref name="path"/>.</summary>
    private Task RunExportAsync(string path, Func<string, Task> write) =>
        RunGuardedAsync($"Couldn't export \"{Path.GetFileName(path)}\".", async () =>
        {
            // The temp file keeps the destination's extension.
            var temp = TempFile(Path.GetExtension(path));
            try
            {
                await write(temp);
                // The copy overwrites an existing file at the chosen path. The temp file is
                // deleted whether writing succeeds or fails.
                File.Copy(temp, path, true);
            }
            finally { DeleteQuietly(temp); }
        });

    private static void DeleteQuietly(string path)
    {
        // Only IO and access errors are swallowed. A missing file is not an error for File.Delete.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---------- document content ----------

    /// <summary>The first top-level heading, or the file name when there is none.</summary>
    private async Task<string> DocumentTitleAsync()
    {
        // The script scans the outline from window.mdOutline, when the page defines it, and
        // returns the text of the first level-1 entry, or '' if there is none.
        var heading = await ScriptStringAsync("(function(){var o=window.mdOutline?window.mdOutline():[];"
            + "for(var i=0;i<o.length;i++){if(o[i].level===1){return o[i].text;}}return '';})()");
        // A heading that is empty or only whitespace falls back to the display name without its
        // extension.
        return heading.Trim().Length > 0 ? heading.Trim() : Path.GetFileNameWithoutExtension(DisplayName);
    }

    /// <summary>The rendered document's HTML as a fragment.</summary>
    private Task<string> ContentHtmlAsync() =>
        ScriptStringAsync("window.mdContentHTML ? window.mdContentHTML() : ''");

    private async void Print()
    {
        if (!_ready || _exporting) return;
        // The page is prepared before the dialog opens. The OnFinished handler undoes it, and a
        // Cancel result undoes it here.
        await RunScriptAsync("window.mdPreparePrint && window.mdPreparePrint()");
        var print = WebKit.PrintOperation.New(_webView);
        print.OnFinished += (_, _) => _ = RunScriptAsync("window.mdFinishPrint && window.mdFinishPrint()");
        print.OnFailed += (sender, e) =>
            _ = Dialogs.InfoAsync(Window, "Couldn't print", e.Error.Message ?? "");
        if (print.RunDialog(Window) == WebKit.PrintOperationResponse.Cancel)
            await RunScriptAsync("window.mdFinishPrint && window.mdFinishPrint()");
    }

    private Task PrintToPdfAsync(string path, double top = 0.5, double bottom = 0.5, double side = 0.5)
    {
        // Printing to the "Print to File" printer writes a PDF to output-uri; nothing opens.
        var settings = PrintSettings.New();
        // The printer name is translated through GTK's "gtk40" domain, so it matches the file
        // printer's name in the user's language.
        settings.SetPrinter(GLib.Functions.Dgettext("gtk40", "Print to File"));
        settings.Set("output-file-format", "pdf");
        settings.Set("output-uri", new Uri(path).AbsoluteUri);

        var page = PageSetup.New();
        // A null name gives GTK's default paper size. Margins are in inches, 0.5 on every side by
        // default.
        page.SetPaperSize(PaperSize.New(null));
        page.SetTopMargin(top, Unit.Inch);
        page.SetBottomMargin(bottom, Unit.Inch);
        page.SetLeftMargin(side, Unit.Inch);
        page.SetRightMargin(side, Unit.Inch);

        // RunContinuationsAsynchronously keeps code awaiting this task from running inside the GTK
        // signal handler.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var print = WebKit.PrintOperation.New(_webView);
        print.SetPrintSettings(settings);
        print.SetPageSetup(page);
        string? error = null;
        // OnFailed only stores the message. OnFinished settles the task: it fails with a reported
        // error, fails if no file was written, and succeeds otherwise.
        print.OnFailed += (_, e) => error = e.Error.Message;
        print.OnFinished += (_, _) =>
        {
            if (error is not null)
                done.TrySetException(new IOException("The page couldn't be printed to PDF: " + error));
            else if (!File.Exists(path))
                done.TrySetException(new IOException("The page couldn't be printed to PDF."));
            else
                done.TrySetResult();
        };
        // Print runs without a dialog. The returned task completes only when OnFinished fires.
        print.Print();
        return done.Task;
    }

    /// <summary>Prints to a PDF at <paramref name="path"/> with the page prepared for printing.</summary>
    private async Task PrintToPdfPreparedAsync(string path, double top = 0.5, double bottom = 0.5, double side = 0.5)
    {
        await RunScriptAsync("window.mdPreparePrint && window.mdPreparePrint()");
        // The finish script runs even when printing to PDF throws.
        try { await PrintToPdfAsync(path, top, bottom, side); }
        finally { await RunScriptAsync("window.mdFinishPrint && window.mdFinishPrint()"); }
    }

    private async Task ExportPdfAsync()
    {
        if (!_ready) return;
        var path = await AskExportPathAsync("Export as PDF",
            Dialogs.Filter("PDF document", "*.pdf"), ".pdf");
        if (path is null) return;
        var pdf = WithExtension(path, ".pdf");
        await RunExportAsync(pdf, temp => PrintToPdfPreparedAsync(temp));
    }

    /// <remarks>The organization's branding on the PDF: name, logo, accent colour, footer,
    /// and an optional cover page, header and page numbers.</remarks>
    private async Task ExportBrandedPdfAsync()
    {
        // _exporting is checked here because the dialogs below run before RunGuardedAsync. "Set Up
        // Branding…" opens the settings and stops, Cancel stops, and only "Export Anyway"
        // continues unbranded.
        if (!_ready || _exporting) return;
        if (!AppSettings.BrandConfigured)
        {
            var choice = await Dialogs.ChooseAsync(Window, "No branding is set up yet",
                "Add your organization's name, logo, colour and footer in Settings ▸ Branding, "
                    + "and they'll appear on the cover and on every page.",
                [("cancel", "Cancel"), ("anyway", "Export Anyway"), ("setup", "Set Up Branding…")],
                suggested: "setup");
            if (choice == "setup") SettingsWindow.ShowShared(Window, "branding");
            if (choice != "anyway") return;
        }
        var path = await AskExportPathAsync("Export Branded PDF",
            Dialogs.Filter("PDF document", "*.pdf"), ".pdf");
        if (path is null) return;
        var pdf = WithExtension(path, ".pdf");
        // The title and logo path are read once, before the export starts, and passed to
        // BrandedPrintStep.
        var title = await DocumentTitleAsync();
        var logo = AppSettings.BrandLogoPath;
        var brand = new PdfBrand(AppSettings.BrandOrganization, logo, AppSettings.BrandAccent, title,
            AppSettings.BrandFooter, AppSettings.BrandCoverPage,
            AppSettings.BrandHeader, AppSettings.BrandPageNumbers);
        await RunExportAsync(pdf, BrandedPrintStep(logo, brand));
    }

    /// <summary>
    /// The logo is embedded as a base64 data URL. The MIME type comes from the extension, and any
    /// extension other than .svg, .jpg or .jpeg is labelled image/png. An unreadable logo leaves
    /// the URL as an empty string.
    /// </summary>
    private static string BrandJson(string? logo)
    {
        var logoDataUrl = "";
        if (logo is not null)
        {
            try
            {
                var mime = Path.GetExtension(logo).ToLowerInvariant() switch
                {
                    ".svg" => "image/svg+xml",
                    ".jpg" or ".jpeg" => "image/jpeg",
                    _ => "image/png",
                };
                logoDataUrl = "data:" + mime + ";base64," + Convert.ToBase64String(File.ReadAllBytes(logo));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        // The keys are organization, logoDataURL, accent, contact, footer and coverPage, with the
        // setting values serialized as they stand.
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

    private async Task ExportHtmlAsync()
    {
        if (!_ready) return;
        var path = await AskExportPathAsync("Export as HTML",
            Dialogs.Filter("Web page", "*.html", "*.htm"), ".html");
        if (path is null) return;
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // .html and .htm are accepted in any case. Any other name gets .html appended.
        var html = extension is ".html" or ".htm" ? path : path + ".html";
        await RunExportAsync(html, async temp =>
        {
            var body = await ContentHtmlAsync();
            var title = System.Net.WebUtility.HtmlEncode(await DocumentTitleAsync());
            // The theme class and the title are HTML-encoded. The body is inserted as is, because
            // it is already an HTML fragment. Both stylesheets are inlined, so the page does not
            // load styles from the application.
            var page = $"""
                <!DOCTYPE html>
                <html class="theme-{System.Net.WebUtility.HtmlEncode(AppSettings.Style)}">
                <head>
                <meta charset="utf-8">
                <meta name="viewport" content="width=device-width, initial-scale=1">
                <title>{title}</title>
                <style>
                {Css}
                </style>
                <style>
                {UserOverrideCss()}
                </style>
                </head>
                <body>
                <article class="markdown-body">
                {body}
                </article>
                </body>
                </html>
                """;
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark, matching the meta
            // charset.
            await File.WriteAllTextAsync(temp, page, new System.Text.UTF8Encoding(false));
        });
    }

    private async Task ExportWordAsync()
    {
        if (!_ready) return;
        var path = await AskExportPathAsync("Export as Word",
            Dialogs.Filter("Word document", "*.docx"), ".docx");
        if (path is null) return;
        var docx = WithExtension(path, ".docx");
        await RunExportAsync(docx, async temp =>
        {
            // The content and title come from page scripts first. Only WordExport's writing runs
            // on the thread pool.
            var content = await ContentHtmlWithImagesAsync();
            var title = await DocumentTitleAsync();
            await Task.Run(() => WordExport.WriteAsync(content, title, temp));
        });
    }

    /// <summary>Formatted mail: a message with the HTML, its inline images, and a plain-text part.</summary>
    private Task EmailFormattedAsync() => RunGuardedAsync("Couldn't prepare the email.", async () =>
    {
        var content = await ContentHtmlWithImagesAsync();
        var plain = await ScriptStringAsync(DocumentTextJs);
        var title = await DocumentTitleAsync();
        // ForEmail runs off the UI thread and returns the HTML and its images separately for the
        // message's inline parts.
        var (html, images) = await Task.Run(() => ExportHtml.ForEmail(content));
        await OpenEmailAsync(EmlMessage.Formatted(title, html, images, plain), title);
    });

    /// <summary>Mail with the document attached as a PDF: through xdg-email when it is
    /// available, otherwise as an .eml file opened in the default mail app.</summary>
    private Task EmailPdfAsync() => RunGuardedAsync("Couldn't prepare the email.", async () =>
    {
        var title = await DocumentTitleAsync();
        var name = Path.GetFileNameWithoutExtension(DisplayName) + ".pdf";
        // Each PDF gets its own random subfolder, so it can keep the readable document name
        // without clashing with earlier ones.
        var folder = Path.Combine(EmailFolder(), Guid.NewGuid().ToString("N"));
        Xdg.EnsurePrivateFolder(folder);
        // The PDF is written directly into that folder, not through RunExportAsync's temp file.
        var pdf = Path.Combine(folder, SafeFileName(name, "Document.pdf"));
        await PrintToPdfPreparedAsync(pdf);
        // xdg-email opens the default mail client's composer with the file attached.
        if (Xdg.FindOnPath("xdg-email") is not null
            && Xdg.Run("xdg-email", "--subject", title, "--attach", pdf))
            return;
        // Reached when xdg-email is not on PATH or Xdg.Run returns false. The PDF is then embedded
        // in an .eml message instead.
        var bytes = await File.ReadAllBytesAsync(pdf);
        await OpenEmailAsync(EmlMessage.WithAttachment(title, title + " is attached as a PDF.",
            name, "application/pdf", bytes), title);
    });

    /// <summary>Where exported emails are written for opening; entries older than a day are cleared.</summary>
    private static string EmailFolder()
    {
        var folder = Path.Combine(Xdg.CacheFolder, "email");
        Xdg.EnsurePrivateFolder(folder);
        try
        {
            // Entries whose last write is more than 24 hours before now are removed, directories
            // recursively. The first IO or access error stops the cleanup, but the folder is still
            // returned.
            foreach (var entry in Directory.EnumerateFileSystemEntries(folder))
                if (File.GetLastWriteTimeUtc(entry) < DateTime.UtcNow.AddDays(-1))
                    if (Directory.Exists(entry)) Directory.Delete(entry, true);
                    else File.Delete(entry);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return folder;
    }

    /// <summary>A file name free of path syntax, NULs and the "." and ".." spellings.</summary>
    private static string SafeFileName(string name, string fallback)
    {
        // '/' and NUL become '_', the result is trimmed, and it is cut to 100 characters. For
        // example, "Q1/Q2 plan" becomes "Q1_Q2 plan". An empty result, ".", or ".." gives the
        // fallback.
        var clean = new string(name.Select(c => c is '/' or '\0' ? '_' : c).ToArray()).Trim();
        return clean.Length == 0 || clean is "." or ".." ? fallback : clean[..Math.Min(100, clean.Length)];
    }

    /// <summary>Writes the message where the default email app picks it up, then opens it.</summary>
    private async Task OpenEmailAsync(string message, string title)
    {
        var folder = EmailFolder();
        // UniquePath keeps earlier messages with the same title.
        var path = UniquePath(folder, SafeFileName(title, "Document") + ".eml");
        await File.WriteAllTextAsync(path, message, System.Text.Encoding.ASCII);
        // If nothing opens the file, the message stays in the email folder and the dialog gives
        // its path.
        if (!Xdg.Open(path))
            await Dialogs.InfoAsync(Window, "No email app is set up to open email files (.eml)",
                "Set a default mail app such as Thunderbird or Evolution, or use Export as PDF and attach the file yourself.\n\nThe message was saved as " + path);
    }

    // ---------- actions ----------

    /// <summary>Creates an action, remembers it by name, and records its shortcuts.</summary>
    private Gio.SimpleAction Action(string name, System.Action run, params string[] accels)
    {
        // A parameterless action, registered through Add.
        var action = Gio.SimpleAction.New(name, null);
        action.OnActivate += (_, _) => run();
        Add(action, accels);
        return action;
    }

    private void Toggle(string name, System.Action run, params string[] accels)
    {
        // The boolean state starts false. The handler only calls run and does not flip the state
        // itself.
        var action = Gio.SimpleAction.NewStateful(name, null, GLib.Variant.NewBoolean(false));
        action.OnActivate += (_, _) => run();
        Add(action, accels);
    }

    /// <summary>An action that takes a string parameter, added to the window.</summary>
    private void StringAction(string name, Action<string> run)
    {
        // The parameter type is a GVariant string. An activation without a parameter does nothing.
        var action = Gio.SimpleAction.New(name, GLib.VariantType.New("s"));
        action.OnActivate += (_, e) =>
        {
            if (e.Parameter?.GetString(out var _) is { } value)
                run(value);
        };
        Add(action);
    }

    private void Add(Gio.SimpleAction action, params string[] accels)
    {
        // A later action with the same name replaces the earlier entry in _actions and in the
        // window's action map. Shortcut pairs are only appended, so duplicates are kept.
        _actions[action.GetName()] = action;
        Window.AddAction(action);
        foreach (var accel in accels)
            _shortcuts.Add((accel, action.GetName()));
    }

    /// <summary>Runs an action, but only if you have Pro.</summary>
    private System.Action Pro(System.Action run) => async () =>
    {
        // The returned delegate is an async lambda, so callers get no task to await. run is called
        // only when RequireProAsync returns true.
        if (await RequireProAsync()) run();
    };

    private System.Action Pro(Func<Task> run) => async () =>
    {
        // Same check as above, but the wrapped task is awaited before the delegate finishes.
        if (await RequireProAsync()) await run();
    };
}
