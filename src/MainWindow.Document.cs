/*
 * Manages the document side of the window: it decides which navigations the web view may perform,
 * loads and saves the markdown file, renders it to the preview, and reacts to the file changing on
 * disk. Link clicks go from DecidePolicy to HandleLink, then to the desktop opener, a walkthrough
 * action, or OpenLocalLink, which either navigates in place, opens another window, or shows a
 * folder in the sidebar. File text is kept LF-only in the editor, while _newline remembers the
 * file's own ending so WriteTo can restore it. RenderDocument must run before any page script,
 * because it sets _ready, and every script helper checks _ready. Back and forward history is two
 * path lists that NavigateToAsync and GoInHistoryAsync keep in step. A FileSystemWatcher queues
 * CheckDisk, which compares the disk text with _savedText to reload quietly or ask the user.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Gdk;
using Gtk;
using WebKit;

namespace MarkdownReader;

/// <summary>
/// The window: one markdown file in a rendered preview or an editor, with a linked-document
/// sidebar and back/forward history.
/// </summary>
internal sealed partial class MainWindow
{
    // ---- links & navigation policy ------------------------------------------
    private bool DecidePolicy(PolicyDecision decision, PolicyDecisionType type)
    {
        // Response decisions, which decide whether to display a fetched resource, return false so
        // WebKit applies its default handling.
        if (type == PolicyDecisionType.Response)
        {
            return false;
        }
        if (decision is not NavigationPolicyDecision navDecision)
        {
            // Any other decision kind that isn't a navigation also falls back to the default.
            return false;
        }
        var action = navDecision.GetNavigationAction();
        // A missing URI becomes "" so the string checks below need no null tests.
        string uri = action.GetRequest().GetUri() ?? "";
        // A new-window request, Shift or Ctrl, or the middle mouse button sends the link to another
        // window instead of replacing this page.
        bool newWindow = type == PolicyDecisionType.NewWindowAction
            || (action.GetModifiers() & (uint)(ModifierType.ShiftMask | ModifierType.ControlMask)) != 0
            || action.GetMouseButton() == Gdk.Constants.BUTTON_MIDDLE;
        if (type == PolicyDecisionType.NavigationAction && IsOwnPage(uri) && !newWindow)
        {
            decision.Use();
            return true;
        }
        // Everything else is blocked in the view and, when the user started it, handled by the app
        // instead.
        decision.Ignore();
        // Navigations started by the page's own script, without a gesture or link click, are
        // dropped with no further action.
        if (action.IsUserGesture() || action.GetNavigationType() == NavigationType.LinkClicked)
        {
            HandleLink(uri, newWindow);
        }
        return true;
    }

    /// <summary>Drops the browser's own entries from a page's context menu: navigation, reloading,
    /// opening or downloading in new windows, and the inspector. Copying and selecting stay.</summary>
    private static void TrimContextMenu(WebKit.ContextMenu menu)
    {
        // Walks from the last item down, so removing an item never shifts the positions still to
        // be visited.
        for (var i = (int)menu.GetNItems() - 1; i >= 0; i--)
        {
            if (menu.GetItemAtPosition((uint)i) is { } item && item.GetStockAction() is
                WebKit.ContextMenuAction.GoBack or WebKit.ContextMenuAction.GoForward or WebKit.ContextMenuAction.Stop
                or WebKit.ContextMenuAction.Reload or WebKit.ContextMenuAction.OpenLinkInNewWindow
                or WebKit.ContextMenuAction.DownloadLinkToDisk or WebKit.ContextMenuAction.OpenImageInNewWindow
                or WebKit.ContextMenuAction.DownloadImageToDisk or WebKit.ContextMenuAction.OpenFrameInNewWindow
                or WebKit.ContextMenuAction.InspectElement or WebKit.ContextMenuAction.OpenVideoInNewWindow
                or WebKit.ContextMenuAction.OpenAudioInNewWindow or WebKit.ContextMenuAction.DownloadVideoToDisk
                or WebKit.ContextMenuAction.DownloadAudioToDisk)
                menu.Remove(item);
        }
    }

    /// <summary>
    /// A URI counts as this page when it equals _pageBase (set by RenderDocument) after dropping
    /// any fragment, or when both name the same local file path once trailing separators are
    /// trimmed. Before the first render _pageBase is empty, so only about:blank passes.
    /// </summary>
    private bool IsOwnPage(string uri)
    {
        if (uri == "about:blank")
        {
            return true;
        }
        if (_pageBase.Length == 0)
        {
            return false;
        }
        int hash = uri.IndexOf('#');
        string baseUrl = hash >= 0 ? uri.Substring(0, hash) : uri;
        return baseUrl == _pageBase
            || (Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? own) && own.IsFile
                && Uri.TryCreate(_pageBase, UriKind.Absolute, out Uri? page)
                && Path.TrimEndingDirectorySeparator(own.LocalPath) == Path.TrimEndingDirectorySeparator(page.LocalPath));
    }

    private void HandleLink(string uri, bool newWindow)
    {
        // Walkthrough-scheme links are always consumed here, but they only act in the walkthrough
        // document; the text after the scheme is lowercased and passed on as the action name.
        if (uri.StartsWith(ProTourScheme, StringComparison.OrdinalIgnoreCase))
        {
            if (_bundled == BundledDocument.ProTour)
            {
                ProTourAction(uri[ProTourScheme.Length..].ToLowerInvariant());
            }
            return;
        }
        // Relative or unparsable URIs are dropped, because only absolute ones can be routed below.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed))
        {
            return;
        }
        // Web and mail links go to the desktop's default handler, file links are handled in the
        // app, and any other scheme is ignored.
        switch (parsed.Scheme.ToLowerInvariant())
        {
            case "http" or "https" or "mailto":
                Xdg.Open(uri);
                break;
            case "file":
                OpenLocalLink(uri, newWindow);
                break;
        }
    }

    // ---- theme & settings ---------------------------------------------------
    private void OnStyleChanged(GObject.Object sender, GObject.Object.NotifySignalArgs args)
    {
        // Only a change to the "dark" property matters here; other property notifications are
        // ignored.
        if (args.Pspec.GetName() != "dark")
        {
            return;
        }
        ApplyEditorStyle();
        ApplyTerminalTheme();
    }

    /// <summary>
    /// Editor style, toolbar and authorship are updated at once, but zoom, terminal theme and
    /// preview changes wait until the first render has set _ready.
    /// </summary>
    private void OnSettingsChanged()
    {
        ApplyEditorStyle();
        UpdateToolbar();
        SyncAuthorshipTracking();
        if (!_ready)
        {
            return;
        }
        // _appliedDefaultZoom holds the last default that was applied, so a per-file zoom survives
        // settings changes that don't touch the default.
        if (AppSettings.DefaultZoom != _appliedDefaultZoom)
        {
            // A changed default starts the document at that zoom; otherwise it keeps its own.
            _appliedDefaultZoom = AppSettings.DefaultZoom;
            SetZoom(AppSettings.DefaultZoom);
        }
        ApplyTerminalTheme();
        // RenderSettings is a fingerprint of the page-affecting settings; the page is rebuilt only
        // when it differs from the one stored at the last render.
        if (RenderSettings != _renderedWith)
        {
            RenderDocument();
        }
    }

    /// <summary>The settings that change the rendered page.</summary>
    private static string RenderSettings =>
        AppSettings.Theme + "|" + AppSettings.Style + "|" + AppSettings.KeepLineBreaks + "|"
        + AppSettings.ShowStatusBar + "|" + UserOverrideCss();

    // ---- document model -----------------------------------------------------
    private string BaseDir => _path != null
        ? Path.GetDirectoryName(_path) ?? "/"
        : Xdg.Home;

    /// <summary>
    /// A document with no path yet shows as "Untitled".
    /// </summary>
    private string DisplayName => _path != null ? Path.GetFileName(_path)! : "Untitled";

    /// <summary>
    /// Dirty state is the editor's modified flag, which WriteTo clears through SetSavePoint.
    /// </summary>
    private bool IsDirty => _editor.Modified;

    /// <summary>The document's text with its own line endings (LF internally).</summary>
    private string SourceText => _newline == "\n" ? _editor.Text : _editor.Text.Replace("\n", _newline);

    // ---- the window title ---------------------------------------------------
    private void UpdateTitle()
    {
        // A bundled document uses its own fixed title; otherwise a leading bullet marks unsaved
        // changes, for example "• notes.md".
        string title = _bundled?.WindowTitle ?? (IsDirty ? "• " : "") + DisplayName;
        _title.SetTitle(title);
        // Subtitle: "Read-only" for bundled documents, the file's folder abbreviated against home
        // to at most 60 characters for files, and empty when untitled.
        _title.SetSubtitle(IsBundled ? "Read-only" : _path != null
            ? PosixShell.AbbreviatePath(BaseDir, Xdg.Home, 60)
            : "");
        Window.SetTitle(title + " — " + Edition.DisplayName);
    }

    // ---- loading & rendering ------------------------------------------------
    private void LoadFromDisk()
    {
        // With no path the document starts empty.
        string raw = "";
        if (_path != null)
        {
            try
            {
                raw = File.ReadAllText(_path, System.Text.Encoding.UTF8);
                // TrackDiskText only sees text that was actually read from the file.
                TrackDiskText(raw);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A read failure becomes markdown shown as the document, so the window still opens
                // and shows the error message.
                raw = "# Unable to read file\n\nCould not read `" + _path + "`.\n\n" + ex.Message;
            }
        }
        SetDocumentText(raw);
    }

    /// <summary>Converts file text for the editor: LF internally.</summary>
    private static string ToEditorText(string raw) => raw.Replace("\r\n", "\n");

    private void SetDocumentText(string raw)
    {
        // A single CRLF anywhere makes the whole document save with CRLF. For example, "a\r\nb\n"
        // gives _newline "\r\n" and editor text "a\nb\n", which WriteTo saves as "a\r\nb\r\n".
        _newline = raw.Contains("\r\n") ? "\r\n" : "\n";
        // _savedText holds the LF form; CheckDisk compares disk text against it.
        _savedText = ToEditorText(raw);
        _editor.LoadText(_savedText);
        _edit.ResetAutoTidy();
        // Stopping the render timer keeps a queued live render from firing for the replaced text.
        _renderTimer.Stop();
        // Cached image data is dropped, since relative image paths may point elsewhere for the new
        // document.
        _imageCache.Clear();
        UpdateTitle();
    }

    private void RenderDocument()
    {
        if (_closed)
        {
            return;
        }
        // Task checkboxes are enabled only for documents that aren't bundled.
        string html = BuildHtml(InlineLocalImages(_editor.Text, BaseDir, _imageCache), !IsBundled);
        _renderedWith = RenderSettings;
        _authorshipSent = false;
        ShowLinkStatus(null);
        // The page counts as not loaded again; meanwhile ShowSection stores anchors in
        // _pendingAnchor instead of running a script.
        _pageLoaded = false;
        // The scroll to restore once the new page is up.
        _pendingScroll = _previewFraction;
        _pageBase = new Uri(Path.TrimEndingDirectorySeparator(BaseDir) + "/").AbsoluteUri;
        _webView.LoadHtml(html, _pageBase);
        // The view's zoom is 0.8 times the app zoom, so app zoom 1.0 displays at 80%; SetZoom uses
        // the same factor.
        _webView.SetZoomLevel(0.8 * _zoom);
        // From here on, the script helpers will run.
        _ready = true;
    }

    /// <summary>
    /// Updates the already-loaded page in place instead of reloading it, which keeps its scroll and
    /// state.
    /// </summary>
    private async Task LiveRenderAsync()
    {
        if (!_ready || _closed)
        {
            return;
        }
        // Base64 lets arbitrary text sit inside a JavaScript string literal, since its alphabet
        // contains no quotes or backslashes.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(InlineLocalImages(_editor.Text, BaseDir, _imageCache)));
        // `mdRender` reports whether the preview page accepted it; if it didn't, rebuild from the template.
        if (await ScriptStringAsync("window.mdRender ? (window.mdRender(\"" + b64 + "\"), 'ok') : ''") != "ok")
        {
            RenderDocument();
            return;
        }
        RefreshAuthorship();
        await RefreshFindCountAsync();
    }

    /// <summary>The stylesheet that carries the user's font, size, line height and width settings.</summary>
    private static string UserOverrideCss()
    {
        // Builds the .markdown-body rules from settings; the mono font rule is added only when a
        // mono font is set.
        var css = new StringBuilder(".markdown-body{");
        if (AppSettings.BodyFont.Length > 0)
        {
            // The user's font comes first, followed by common Linux fallbacks.
            css.Append("font-family:'" + CssString(AppSettings.BodyFont) + "','Cantarell','Noto Sans','DejaVu Sans',sans-serif;");
        }
        css.Append("font-size:" + AppSettings.FontSize + "px;");
        // Invariant culture keeps a value like 1.5 from becoming "1,5" in locales with a comma
        // decimal separator, which CSS would reject.
        css.Append("line-height:" + AppSettings.LineHeight.ToString(CultureInfo.InvariantCulture) + ";");
        // A width of zero or less removes the width cap.
        css.Append(AppSettings.ContentWidth > 0 ? "max-width:" + AppSettings.ContentWidth + "px;" : "max-width:none;");
        css.Append('}');
        if (AppSettings.MonoFont.Length > 0)
        {
            css.Append(".markdown-body code,.markdown-body pre,.markdown-body kbd,.markdown-body tt{");
            css.Append("font-family:'" + CssString(AppSettings.MonoFont) + "','DejaVu Sans Mono','Noto Sans Mono',monospace;}");
        }
        return css.ToString();
    }

    /// <summary>A font family name safe to drop inside a quoted CSS string and a stylesheet — nothing else can escape it.</summary>
    private static string CssString(string name) =>
        name.Replace("\\", "").Replace("'", "").Replace("<", "").Replace(">", "");

    /// <summary>How the preview should treat the page — rewritten on every render.</summary>
    private static string PageOptions(bool tasks) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["breaks"] = AppSettings.KeepLineBreaks,
        ["theme"] = AppSettings.Style,
        ["resourceBase"] = ResourceScheme.Base,
        ["platform"] = "linux",
        ["statusBar"] = AppSettings.ShowStatusBar,
        ["tasks"] = tasks,
    });

    /// <summary>Builds the page: the CSS, the marked.js parser, and the render bridge.</summary>
    private static string BuildHtml(string markdown, bool tasks)
    {
        // The markdown is embedded as base64 for the same reason as in LiveRenderAsync.
        string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(markdown));
        // The options object is set before the scripts that follow, and the final script calls
        // window.mdRender, so it has to come after the scripts above it.
        return $"""
            <!DOCTYPE html>
            <html>
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <style>
            {Css}
            </style>
            <style>
            {UserOverrideCss()}
            </style>
            </head>
            <body>
            <article class="markdown-body" id="content"></article>
            <script>
            window.mdOpts = {PageOptions(tasks)};
            </script>
            <script>
            {MarkedJs}
            </script>
            <script>
            {ReaderJs}
            </script>
            <script>
            {BridgeJs}
            </script>
            <script>
            window.mdRender("{b64}");
            </script>
            </body>
            </html>
            """;
    }

    private static string InlineLocalImages(string markdown, string baseDir, Dictionary<string, string> cache)
    {
        // Groups: 1 is the text before the image address, 2 is the address, and 3 is an optional
        // tail; the match is rebuilt as group 1 + data URL + tail + ")". An image that can't be
        // loaded keeps its original text, and only successes are cached, so failed images are
        // tried again on every render.
        return ImageRef.Replace(markdown, m =>
        {
            string path = m.Groups[2].Value;
            string after = m.Groups[3].Success ? m.Groups[3].Value : "";
            if (!cache.TryGetValue(path, out string? url))
            {
                url = DataUrlForLocalImage(path, baseDir);
                if (url != null)
                {
                    cache[path] = url;
                }
            }
            return url != null ? m.Groups[1].Value + url + after + ")" : m.Value;
        });
    }

    /// <summary>Loads a local image as a data URL.</summary>
    private static string? DataUrlForLocalImage(string path, string baseDir)
    {
        // Remote, data and protocol-relative addresses are left for the page to load itself.
        if (path.ToLowerInvariant().StartsWith("http://") || path.ToLowerInvariant().StartsWith("https://")
            || path.ToLowerInvariant().StartsWith("data:") || path.StartsWith("//"))
        {
            return null;
        }
        string decoded;
        try
        {
            // Percent escapes are decoded, for example "my%20pic.png" becomes "my pic.png"; if
            // decoding throws, the raw path is used.
            decoded = Uri.UnescapeDataString(path);
        }
        catch (UriFormatException)
        {
            decoded = path;
        }
        if (decoded.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // file: URLs are turned into local paths.
                decoded = new Uri(decoded).LocalPath;
            }
            catch (UriFormatException)
            {
                return null;
            }
        }
        string filePath;
        try
        {
            // Relative paths resolve against the document's folder; for example, baseDir
            // "/home/u/docs" and "img/a.png" give "/home/u/docs/img/a.png".
            filePath = Path.IsPathRooted(decoded) ? decoded : Path.GetFullPath(Path.Combine(baseDir, decoded));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
        FileInfo info;
        byte[] bytes;
        try
        {
            info = new FileInfo(filePath);
            // Missing files and files over 25,000,000 bytes aren't inlined.
            if (!info.Exists || info.Length > 25_000_000)
            {
                return null;
            }
            bytes = File.ReadAllBytes(filePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        // The MIME type comes only from the extension; unknown extensions get
        // application/octet-stream.
        string mime = Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".svg" => "image/svg+xml",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream",
        };
        return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
    }

    // ---- navigation ---------------------------------------------------------
    private static bool IsMarkdownFile(string path)
        => Program.MarkdownExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private void OpenLinkedDocument(string path, string? anchor, bool newWindow)
    {
        // A link asked for in a new window, or any link from a bundled document, opens a separate
        // window; otherwise the document is replaced in place, and NavigateToAsync's result isn't
        // awaited.
        if (newWindow || IsBundled)
        {
            _app.OpenWindow(Path.GetFullPath(path));
            return;
        }
        NavigateToAsync(path, anchor);
    }

    private void OpenLocalLink(string href, bool newWindow)
    {
        string? anchor = null;
        int hash = href.IndexOf('#');
        if (hash >= 0)
        {
            if (hash + 1 < href.Length)
            {
                anchor = Uri.UnescapeDataString(href[(hash + 1)..]);
            }
            href = href[..hash];
        }
        int query = href.IndexOf('?');
        if (query >= 0)
        {
            href = href[..query];
        }
        // Nothing is left when the link was only a fragment or query.
        if (href.Length == 0)
        {
            return;
        }
        string path;
        try
        {
            // file: URIs are converted by Uri; anything else is unescaped and, if relative,
            // resolved against BaseDir.
            path = href.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? new Uri(href).LocalPath
                : Path.GetFullPath(Path.IsPathRooted(Uri.UnescapeDataString(href))
                    ? Uri.UnescapeDataString(href)
                    : Path.Combine(BaseDir, Uri.UnescapeDataString(href)));
        }
        catch (Exception ex) when (ex is UriFormatException or ArgumentException or NotSupportedException or PathTooLongException)
        {
            return;
        }
        // Existing markdown files open, folders are shown in the sidebar, and any other target is
        // ignored.
        if (IsMarkdownFile(path) && File.Exists(path))
        {
            OpenLinkedDocument(path, anchor, newWindow);
        }
        else if (Directory.Exists(path))
        {
            ShowFolderInSidebar(path);
        }
    }

    // ---- page script I/O ----------------------------------------------------
    /// <summary>Evaluates the page script and returns its value as a string — "" when the page isn't ready, the value isn't a string, or the evaluation fails.</summary>
    private async Task<string> ScriptStringAsync(string js)
    {
        // Before the first render or after closing, no script runs.
        if (!_ready || _closed)
        {
            return "";
        }
        try
        {
            JavaScriptCore.Value value = await _webView.EvaluateJavascriptAsync(js);
            // Non-string values also come back as "".
            return value.IsString() ? value.ToString() ?? "" : "";
        }
        catch (GLib.GException)
        {
            return "";
        }
    }

    /// <summary>Evaluates the page script and serializes its value back to a JSON document.</summary>
    private async Task<string> ScriptJsonAsync(string js)
    {
        if (!_ready || _closed)
        {
            return "null";
        }
        try
        {
            JavaScriptCore.Value value = await _webView.EvaluateJavascriptAsync(js);
            // On failure the result is the JSON text "null", so callers always get parsable JSON.
            return value.ToJson(0) ?? "null";
        }
        catch (GLib.GException)
        {
            return "null";
        }
    }

    /// <summary>Evaluates a script whose value isn't wanted, errors included.</summary>
    private async Task RunScriptAsync(string js)
    {
        if (!_ready || _closed)
        {
            return;
        }
        try
        {
            await _webView.EvaluateJavascriptAsync(js);
        }
        catch (GLib.GException)
        {
            // the view went away (or the script threw) — nothing to put right
        }
    }

    // ---- modes --------------------------------------------------------------
    private bool Editing => _mode != ViewMode.Read;

    private void FadeIn(Widget widget)
    {
        // Any fade already running is cancelled, and the widget is made fully opaque, which is
        // where it stays when animations are off.
        if (_fadeTick != 0)
        {
            widget.RemoveTickCallback(_fadeTick);
        }
        _fadeTick = 0;
        widget.SetOpacity(1);
        var settings = Gtk.Settings.GetDefault();
        if (settings?.GtkEnableAnimations != true)
        {
            return;
        }
        long start = -1;
        // The fade starts at 25% opacity and eases to full over 180000 µs of frame time, which is
        // 180 ms.
        widget.SetOpacity(0.25);
        _fadeTick = widget.AddTickCallback((w, clock) =>
        {
            long now = clock.GetFrameTime();
            // The first frame fixes the start time, so progress begins at 0.
            if (start < 0) start = now;
            // For example, 90 ms after the start, progress is 0.5.
            double progress = (now - start) / 180000.0;
            w.SetOpacity(0.25 + 0.75 * AnimationMath.EaseInOut(progress));
            if (progress >= 1)
            {
                _fadeTick = 0;
                // Returning false removes the tick callback; clearing _fadeTick first keeps the
                // next FadeIn from removing it again.
                return false;
            }
            return true;
        });
    }

    /// <summary>Scrolls the preview to a fraction of its height.</summary>
    private Task PreviewScrollToAsync(double fraction) =>
        RunScriptAsync("window.mdScrollTo && window.mdScrollTo(" + fraction.ToString(CultureInfo.InvariantCulture) + ");");

    /// <summary>Drives live preview scrolling, coalescing stale updates.</summary>
    private async void SyncPreviewScroll()
    {
        if (_mode != ViewMode.Split || !_ready)
        {
            return;
        }
        // While a scroll script is running, further requests only set _syncAgain; the loop then
        // sends the latest position one more time, so a burst of requests becomes at most one
        // extra script call.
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
                // The editor's fraction is read at send time, so each pass sends the current
                // position.
                await PreviewScrollToAsync(_editor.ScrollFraction);
            } while (_syncAgain && _mode == ViewMode.Split && !_closed);
        }
        finally
        {
            // The busy flag is cleared even if the await throws, so syncing can't get stuck.
            _syncBusy = false;
        }
    }

    private async Task<double> PreviewScrollFractionAsync()
    {
        string json = await ScriptJsonAsync("window.mdScrollFraction ? window.mdScrollFraction() : 0");
        // Anything that isn't a number, such as "null", counts as the top (0).
        return double.TryParse(json, NumberStyles.Float, CultureInfo.InvariantCulture, out double f) ? f : 0;
    }

    private void ApplyEditorStyle()
    {
        _editor.ApplyAppearance(Theme.IsDark, AppSettings.ShowLineNumbers);
        Theme.SetEditorFont(AppSettings.MonoFont);
    }

    // ---- file actions -------------------------------------------------------
    private async void Reload()
    {
        // An untitled document has nothing on disk to reload.
        if (_path == null)
        {
            return;
        }
        bool dirty = IsDirty;
        if (dirty)
        {
            // After the dialog, dirty stays true only when the user declines, which cancels the
            // reload.
            dirty = !await Dialogs.ConfirmAsync(Window,
                "Discard your changes?",
                "Discard your unsaved changes to \"" + DisplayName + "\" and reload it from disk?",
                okLabel: "Reload",
                destructive: true);
        }
        if (dirty)
        {
            return;
        }
        HideInfoBar();
        LoadFromDisk();
        RenderDocument();
    }

    /// <summary>
    /// Bundled documents never save, and an untitled one goes through Save As.
    /// </summary>
    private Task<bool> SaveAsync() => IsBundled ? Task.FromResult(false) : _path != null ? Task.FromResult(WriteTo(_path)) : SaveAsAsync();

    private async Task<bool> SaveAsAsync()
    {
        if (IsBundled)
        {
            return false;
        }
        string? chosen = await Dialogs.SaveFileAsync(Window, "Save Markdown File",
            folder: BaseDir,
            name: _path != null ? Path.GetFileName(_path) : "Untitled.md",
            Dialogs.MarkdownFilter());
        if (chosen == null)
        {
            return false;
        }
        // A name without a markdown extension gets ".md" added unless a file with that exact name
        // already exists; for example, "notes" becomes "notes.md", but an existing "notes.txt"
        // stays as it is.
        if (!IsMarkdownFile(chosen) && !File.Exists(chosen))
        {
            chosen += ".md";
        }
        // The old folder is captured before _path changes, so a folder change can be detected.
        string? oldDirectory = _path != null ? Path.GetDirectoryName(_path) : null;
        // If the write fails, _path and everything else keep pointing at the old file.
        if (!WriteTo(chosen))
        {
            return false;
        }
        _path = chosen;
        AppSettings.AddRecent(_path);
        _app.RefreshMenus();
        UpdateTitle();
        UpdateTerminalHeader();
        WatchFile();
        UpdateSidebarFolder();
        // Relative images and links resolve against the folder, so a new folder needs a fresh
        // cache and a full render.
        if (oldDirectory != Path.GetDirectoryName(_path))
        {
            _imageCache.Clear();
            RenderDocument();
        }
        return true;
    }

    private bool WriteTo(string path)
    {
        try
        {
            // The editor holds LF text; it is written back with the document's own line ending.
            string text = _editor.Text;
            // Write UTF-8 without a byte-order mark — some tools choke on the BOM, and markdown never needs one.
            File.WriteAllText(path, _newline == "\n" ? text : text.Replace("\n", _newline), new UTF8Encoding(false));
            // Recording the LF text lets CheckDisk recognise this write and not treat it as an
            // outside change.
            _savedText = text;
            _editor.SetSavePoint();
            RecordSave(path, text);
            UpdateTitle();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The error dialog isn't awaited; the failure is returned at once.
            Dialogs.InfoAsync(Window, "Couldn't save \"" + Path.GetFileName(path) + "\"", ex.Message);
            return false;
        }
    }

    // ---- unsaved changes ----------------------------------------------------
    /// <summary>True when it's safe to leave or close: nothing unsaved, the user discarded it, or the save succeeded.</summary>
    private async Task<bool> ConfirmSaveChangesAsync()
    {
        if (!IsDirty)
        {
            return true;
        }
        string answer = await Dialogs.ChooseAsync(Window, "Save changes?",
            "Do you want to save the changes you made to \"" + DisplayName + "\"?",
            new[] { ("cancel", "Cancel"), ("discard", "Don't Save"), ("save", "Save") }, "save", "discard");
        if (answer == "discard")
        {
            return true;
        }
        // Cancel, or any other answer, keeps the user here; Save proceeds only if the save really
        // happened, so cancelling Save As also blocks.
        return answer == "save" && await SaveAsync();
    }

    private bool OnCloseRequest()
    {
        // Once closing has been confirmed, returning false lets the close go ahead.
        if (_closeConfirmed)
        {
            return false;
        }
        // Otherwise the close is stopped for now (returning true) while RequestCloseAsync asks
        // about unsaved changes.
        _ = RequestCloseAsync();
        return true;
    }

    /// <summary>Confirms unsaved changes, then closes. True when the window really closed.</summary>
    public Task<bool> CloseAsync() => RequestCloseAsync();

    // ---- zoom ---------------------------------------------------------------
    private void AdjustZoom(double delta) => SetZoom(Math.Clamp(Math.Round((_zoom + delta) * 10) / 10.0, 0.5, 3));

    private void SetZoom(double zoom)
    {
        // The view's zoom is 0.8 times this value, as in RenderDocument.
        _zoom = zoom;
        _webView.SetZoomLevel(0.8 * zoom);
        UpdateToolbar();
    }

    // ---- copying the preview ------------------------------------------------
    private async Task CopyPlainAsync()
    {
        string text = await ScriptStringAsync(PlainTextJs);
        // An empty result leaves the clipboard untouched.
        if (text.Length > 0)
        {
            ClipboardHelper.SetText(Window, text);
        }
    }

    private async Task CopyStylizedAsync()
    {
        string fragment = await ScriptStringAsync(HtmlFragmentJs);
        // With no fragment there is nothing to copy; when there is one, plain text is set
        // alongside it for targets that don't take HTML.
        if (fragment.Length == 0)
        {
            return;
        }
        string text = await ScriptStringAsync(PlainTextJs);
        ClipboardHelper.SetHtmlAndText(Window, StyledFragment(fragment), text);
    }

    /// <summary>An HTML fragment wrapped in the markdown stylesheet, for rich-text paste targets.</summary>
    private static string StyledFragment(string fragment) =>
        $"<style>{Css}\n{UserOverrideCss()}</style><div class=\"markdown-body\">{fragment}</div>";

    /// <summary>
    /// Selects everything in the content article, or in the whole body when the article is missing.
    /// </summary>
    private Task SelectAllInPreviewAsync() => RunScriptAsync(
        "(function(){"
        + "var el=document.getElementById('content')||document.body;"
        + "var r=document.createRange();r.selectNodeContents(el);"
        + "var s=window.getSelection();s.removeAllRanges();s.addRange(r);"
        + "})()");

    // ---- navigation between documents ---------------------------------------
    /// <summary>Opens a markdown file — replacing this window's document, unless this one is a walkthrough.</summary>
    private async Task<bool> NavigateToAsync(string path, string? anchor = null)
    {
        // The full path is used for the same-file check and stored in history.
        path = Path.GetFullPath(path);
        // For the same file there is no reload; at most the view scrolls to the anchor.
        if (_path != null && AppSettings.SamePath(path, _path))
        {
            if (anchor != null)
            {
                await RunScriptAsync("window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(anchor) + ")");
            }
            return true;
        }
        // A bundled document stays put, so this returns false because the window didn't change.
        if (IsBundled)
        {
            _app.OpenWindow(path);
            return false;
        }
        // If the user cancels the save prompt, the current document stays.
        if (!await ConfirmSaveChangesAsync())
        {
            return false;
        }
        if (_path != null)
        {
            // The current file goes onto the back list, and a fresh navigation clears the forward
            // list.
            _back.Add(_path);
        }
        _forward.Clear();
        ShowDocument(path, anchor);
        return true;
    }

    public void ShowSection(string anchor)
    {
        // A null anchor means there is nothing to scroll to.
        if (anchor == null)
        {
            return;
        }
        if (_pageLoaded)
        {
            _ = RunScriptAsync("window.mdScrollToHeading && window.mdScrollToHeading(" + JsonSerializer.Serialize(anchor) + ")");
        }
        else
        {
            _pendingAnchor = anchor;
        }
    }

    private Task GoBackAsync() => GoInHistoryAsync(_back, _forward);
    private Task GoForwardAsync() => GoInHistoryAsync(_forward, _back);

    /// <summary>Moves one step through a history list, keeping the other in step with where we were.</summary>
    private async Task GoInHistoryAsync(List<string> from, List<string> to)
    {
        // Nothing happens with an empty list or when the user cancels the save prompt.
        if (from.Count == 0 || !await ConfirmSaveChangesAsync())
        {
            return;
        }
        // The last entry is the most recent one.
        string path = from[^1];
        from.RemoveAt(from.Count - 1);
        // The entry has already been removed, so a vanished file drops out of history; the toolbar
        // is refreshed to reflect the shorter list.
        if (!File.Exists(path))
        {
            UpdateToolbar();
            await Dialogs.InfoAsync(Window, "\"" + Path.GetFileName(path) + "\" is no longer there.", "");
            return;
        }
        if (_path != null)
        {
            // The current file goes onto the opposite list, so stepping back can be undone by
            // stepping forward.
            to.Add(_path);
        }
        ShowDocument(path, null);
    }

    /// <summary>Puts another document on screen: loads it, restores its view, outline, sidebar, and watcher.</summary>
    private void ShowDocument(string path, string? anchor)
    {
        // The old file's zoom and scroll must be saved before _path changes, and the new file's
        // restored after, before loading and rendering.
        RememberFileState();
        HideInfoBar();
        _path = path;
        // A disk version declined for the old file has no meaning for the new one.
        _declinedDiskText = null;
        AppSettings.AddRecent(path);
        _app.RefreshMenus();
        RestoreFileState();
        LoadFromDisk();
        // In edit-only mode there is no preview to restore, so the editor takes the saved
        // fraction.
        if (_mode == ViewMode.Edit)
        {
            _editor.ScrollToFraction(_previewFraction);
        }
        _pendingAnchor = anchor;
        // The old document's outline and active heading are cleared.
        UpdateOutline(new List<OutlineItem>());
        SetActiveHeading(null);
        // Applies the restored zoom to the view and the toolbar.
        SetZoom(_zoom);
        RenderDocument();
        WatchFile();
        UpdateSidebarFolder();
        UpdateToolbar();
    }

    /// <summary>Each file remembers its own zoom and scroll; a file never seen starts at the defaults.</summary>
    private void RestoreFileState()
    {
        var prefs = _path != null ? AppSettings.FileState(_path) : null;
        // A file with no saved state starts at the default zoom and at the top.
        _zoom = prefs?.Zoom ?? AppSettings.DefaultZoom;
        _previewFraction = prefs?.Scroll ?? 0;
    }

    private void RememberFileState()
    {
        if (_path == null)
        {
            return;
        }
        // In edit-only mode the editor's position is stored; otherwise the preview's last fraction
        // is.
        double scroll = _mode == ViewMode.Edit ? _editor.ScrollFraction : _previewFraction;
        AppSettings.SetFileState(_path, _zoom, scroll);
    }

    private async void OpenRecent(string path)
    {
        // A recent file opens in its own window; a missing one is removed from the recent list and
        // the menus are rebuilt.
        if (File.Exists(path))
        {
            _app.OpenWindow(path);
            return;
        }
        AppSettings.RemoveRecent(path);
        _app.RefreshMenus();
        await Dialogs.InfoAsync(Window, "\"" + Path.GetFileName(path) + "\" can't be found.", "It may have been moved or deleted.");
    }

    // ---- file watching ------------------------------------------------------
    /// <summary>Runs an action on the GTK main context, but only while this window is alive.</summary>
    private void PostToUi(System.Action action)
        => _ui.Post(_ =>
        {
            // Actions that arrive after the window closed are dropped.
            if (!_closed)
            {
                action();
            }
        }, null);

    private void WatchFile()
    {
        // Only one watcher exists at a time; the previous one is disposed first.
        _fileWatcher?.Dispose();
        _fileWatcher = null;
        _deletedBarShown = false;
        if (_path == null || Path.GetDirectoryName(_path) is not { } directory)
        {
            return;
        }
        try
        {
            // Watches the file's folder, filtered to the file's name, for name, size, write-time
            // and creation changes.
            var watcher = new FileSystemWatcher(directory, Path.GetFileName(_path))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            // Every event, including watcher errors, only queues a disk check; it is posted to the
            // GTK main context, since the watcher raises events off the UI thread.
            FileSystemEventHandler changed = (_, _) => PostToUi(QueueDiskCheck);
            watcher.Changed += changed;
            watcher.Created += changed;
            watcher.Deleted += changed;
            watcher.Renamed += (_, _) => PostToUi(QueueDiskCheck);
            watcher.Error += (_, _) => PostToUi(QueueDiskCheck);
            watcher.EnableRaisingEvents = true;
            _fileWatcher = watcher;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // no watching — the menu's Reload still works
        }
    }

    private void QueueDiskCheck()
    {
        // The timer is created on first use; each event starts the 300 ms timer that runs
        // CheckDisk.
        _diskTimer ??= new UiTimer(TimeSpan.FromMilliseconds(300), CheckDisk, false);
        _diskTimer.Start();
    }

    private void BuildInfoBar()
    {
        // A horizontal row holding the message and its buttons, revealed by sliding down over 180
        // ms and hidden at first.
        var row = Box.New(Orientation.Horizontal, 8);
        row.AddCssClass("mdr-bar");
        row.AddCssClass("mdr-info");
        _infoText.SetWrap(true);
        _infoText.SetXalign(0);
        _infoText.SetHexpand(true);
        row.Append(_infoText);
        row.Append(_infoButtons);
        _infoBar.SetChild(row);
        _infoBar.SetTransitionType(RevealerTransitionType.SlideDown);
        _infoBar.SetTransitionDuration(180);
        _infoBar.SetRevealChild(false);
    }

    private void CheckDisk()
    {
        if (_path == null || _closed)
        {
            return;
        }
        // The text stays in the editor; _deletedBarShown lets a later successful read hide this
        // bar again.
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
            raw = File.ReadAllText(_path, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read errors, such as a file still being written, are retried: failures 1 to 5 queue
            // another check, and a sixth failure in a row stops. A successful read resets the
            // count.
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
        string text = ToEditorText(raw);
        // Nothing to do when the disk matches the last save, or matches a version the user already
        // chose to keep theirs over.
        if (text == _savedText || text == _declinedDiskText)
        {
            return;
        }
        // Who made the disk change is worked out now, before any reload.
        var author = TracksAuthorship ? DiskChangeAuthor() : Authorship.External;
        // With no unsaved edits, the disk version replaces the text without asking.
        if (!IsDirty)
        {
            ReloadInPlace(raw, author);
            return;
        }
        ShowInfoBar("This file changed on disk.",
            ("Reload", () =>
            {
                HideInfoBar();
                try
                {
                    // Reload reads the file again at click time, so it gets the newest content; if
                    // that read fails, another check is queued.
                    ReloadInPlace(File.ReadAllText(_path, System.Text.Encoding.UTF8), author);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    QueueDiskCheck();
                }
            }),
            ("Keep Mine", () =>
            {
                // Remembering the declined text stops the same disk content from prompting again,
                // while any different change prompts anew.
                _declinedDiskText = text;
                HideInfoBar();
            }));
    }
}
