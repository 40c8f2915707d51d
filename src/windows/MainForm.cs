/*
 * Runs one document window with a source editor beside a WebView2 preview, plus a sidebar, find
 * bar, info bar and terminal. The document is read from disk into the editor with its line-ending
 * style recorded. Each edit restarts a debounce timer, and the timer pushes the text into the
 * already-loaded page. When that page is not ready, a full HTML page is rebuilt and navigated to
 * instead, either as a string or through a temp file. Local images are inlined as cached data
 * URLs, and navigations from the preview are routed to the shell, to this window or to a new
 * window. Settings and edition events are subscribed while the window lives and removed when it
 * closes.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MarkdownReader
{
    internal sealed partial class MainForm : Form
    {
        public MainForm(MultiWindowContext context, string path, string? initialText = null,
                        BundledDocument? bundled = null)
        {
            _context = context;
            _path = path;
            _bundled = bundled;
            // Any failure to extract the executable's icon is swallowed, so the form keeps its
            // default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
            catch { }
            MinimumSize = new Size(480, 260);
            ClientSize = new Size(Math.Max(360, AppSettings.WindowWidth),
                                  Math.Max(240, AppSettings.WindowHeight));
            StartPosition = FormStartPosition.WindowsDefaultLocation;

            _edit = new MarkdownEditing(_editor);
            BuildAuthorshipControls();
            MainMenuStrip = BuildMenu();
            BuildToolbar();
            BuildStatusBar();
            BuildFindBar();
            BuildInfoBar();
            BuildSidebar();
            BuildTerminal();

            // The editor sits in a host inside the left panel of _split with the preview on the
            // right. _split and the status bar fill the top of the terminal split, and the sidebar
            // takes the left panel of the outermost split.
            _editorHost.Controls.Add(_editor);
            _editorHost.Resize += (_, _) => UpdateEditorPadding();
            _split.Panel1.Controls.Add(_editorHost);
            _split.Panel2.Controls.Add(_webView);
            _webView.KeyDown += OnWebViewKeyDown;
            _outer.Panel1.Controls.Add(_sidebar);
            _termSplit.Panel1.Controls.Add(_split);
            _termSplit.Panel1.Controls.Add(_statusBar);
            _outer.Panel2.Controls.Add(_termSplit);
            Controls.Add(_outer);

            Controls.Add(_infoBar);
            Controls.Add(_findBar);
            Controls.Add(_toolbar);
            Controls.Add(MainMenuStrip);

            RestoreFileState();
            LoadFromDisk();
            // The initial text is inserted at offset 0 after the disk load, so it goes in front of
            // any loaded text rather than replacing it.
            if (initialText != null) _editor.InsertText(0, initialText);
            InitEditorDrop();
            ApplyEditorStyle();
            UpdateToolbar();

            // Each edit clears the cached outline and refreshes the dirty marker in the title.
            // Stopping and restarting the timer debounces rendering, so a live render runs only
            // once typing pauses for a full interval.
            _editor.TextChanged += (_, _) =>
            {
                _outlineLines = null;
                UpdateTitle();
                _renderTimer.Stop();
                _renderTimer.Start();
            };
            _editor.Scrolled += SyncPreviewScroll;
            _editor.Scrolled += HighlightEditorHeading;
            _renderTimer.Tick += async (_, _) =>
            {
                // The timer is stopped before rendering so one pause produces exactly one render,
                // not one per interval.
                _renderTimer.Stop();
                await LiveRenderAsync();
            };

            // _ready stays false until InitWebViewAsync finishes, so any render requested before
            // that is a no-op. A window with no path opens in edit mode.
            Load += async (_, _) =>
            {
                LayoutSidebar();
                if (_path == null) SetMode(ViewMode.Edit);
                WatchFile();
                UpdateSidebarFolder();
                await InitWebViewAsync();
            };

            FormClosing += OnFormClosing;

            FormClosed += (_, _) =>
            {
                _renderTimer.Dispose();
                _findAnimation.Dispose();
                _infoAnimation.Dispose();
                DisposeDocumentWatching();
                DisposeSidebar();
                // The temp render page belongs to this window only, so it is deleted once the
                // window closes and any failure is ignored.
                if (_tempFile != null) try { File.Delete(_tempFile); } catch { }
            };
            AppSettings.Changed += OnSettingsChanged;
            Edition.Changed += OnEditionChanged;
            // AppSettings and Edition raise static events, so the handlers are removed on close so
            // a closed window no longer receives them.
            FormClosed += (_, _) =>
            {
                AppSettings.Changed -= OnSettingsChanged;
                Edition.Changed -= OnEditionChanged;
                CancelPendingContent();
            };
        }

        static string ReadResource(string name)
        {
            // A missing resource yields an empty string instead of an exception.
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) return "";
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        // ---------- WebView ----------

        async Task InitWebViewAsync()
        {
            try
            {
                // The browser profile lives under LocalApplicationData, which keeps cookies and
                // cache out of the program folder.
                var environment = await CoreWebView2Environment.CreateAsync(
                    null, WebViewDataFolder);
                await _webView.EnsureCoreWebView2Async(environment);

                var core = _webView.CoreWebView2;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // Browser shortcuts are turned off so keys such as reload or find are not handled
                // by the page itself.
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.NavigationStarting += OnNavigationStarting;
                core.NewWindowRequested += OnNewWindowRequested;
                InitBridge(core);

                core.NavigationCompleted += async (_, e) =>
                {
                    // Failed navigations are ignored. On success, the saved position is restored
                    // first, then the find runs again over the new page.
                    if (!e.IsSuccess) return;
                    await ApplyPendingPositionAsync();
                    // Reloading the same document keeps the find open; highlight
                    // its results now that the page's search helpers are loaded.
                    if (_findBarShown && !_findInEditor && _findQuery.Length > 0)
                        await RunFindAsync(0);
                };
                _webView.ZoomFactorChanged += (_, _) =>
                {
                    // The preview shows at 0.8 times the user zoom. For example, a WebView factor
                    // of 1.0 is stored as _zoom 1.25, and _zoom 1.0 gives a factor of 0.8.
                    _zoom = Math.Round(_webView.ZoomFactor / 0.8, 2);
                    UpdateToolbar();
                };

                ApplyTheme();
                _webView.ZoomFactor = 0.8 * _zoom;

                // _ready must be set before RenderDocument, because RenderDocument returns early
                // while it is false.
                _ready = true;
                RenderDocument();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                // Without the runtime the window can't show a preview, so it offers the download
                // page and then closes.
                var answer = MessageBox.Show(
                    "Markdown Reader needs the Microsoft WebView2 runtime, which is part of Windows 11 and most Windows 10 systems but appears to be missing here.\n\n" +
                    "Open the free download page from Microsoft now?",
                    "Markdown Reader", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer == DialogResult.Yes) OpenExternal("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
                Close();
            }
        }

        static string WebViewDataFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Markdown Reader", "WebView2");

        void ApplyTheme()
        {
            var core = _webView.CoreWebView2;
            if (core == null) return;
            // Any theme value other than "light" or "dark" makes the page follow the system
            // scheme.
            core.Profile.PreferredColorScheme = AppSettings.Theme switch
            {
                "light" => CoreWebView2PreferredColorScheme.Light,
                "dark" => CoreWebView2PreferredColorScheme.Dark,
                _ => CoreWebView2PreferredColorScheme.Auto,
            };
        }

        void OnSettingsChanged()
        {
            // The editor and status bar update even before the WebView is ready, while preview
            // changes wait for _ready.
            ApplyEditorStyle();
            ApplyStatusBarVisibility();
            SyncAuthorshipTracking();
            if (!_ready) return;
            // Zoom is reset only when the default zoom setting itself changed, so a manual zoom
            // survives unrelated settings changes.
            if (AppSettings.DefaultZoom != _appliedDefaultZoom)
            {
                _appliedDefaultZoom = AppSettings.DefaultZoom;
                SetZoom(AppSettings.DefaultZoom);
            }
            ApplyTheme();
            ApplyTerminalTheme();
            // Appearance settings change how the preview reads.
            if (RenderSettings != _renderedWith) RenderDocument();
        }

        /// <summary>
        /// Joins every setting that shapes the generated page into one key. A difference from the
        /// key stored at the last render means the page must be rebuilt.
        /// </summary>
        static string RenderSettings => string.Join("|",
            AppSettings.Theme, AppSettings.Style, AppSettings.KeepLineBreaks,
            AppSettings.ShowStatusBar, UserOverrideCss());

        // ---------- Documents and rendering ----------

        string BaseDir => _path == null
            ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
            : Path.GetDirectoryName(_path) ?? ".";

        string DisplayName => _path == null ? "Untitled" : Path.GetFileName(_path);
        bool IsDirty => _editor.Modified;
        /// <summary>
        /// The editor always holds CRLF. A document that arrived with LF endings is converted back,
        /// so "a\r\nb" is returned as "a\nb".
        /// </summary>
        string SourceText => _newline == "\r\n" ? _editor.Text : _editor.Text.Replace("\r\n", "\n");

        void UpdateTitle()
        {
            // Bundled windows show their fixed title. Other windows show a "*" prefix while
            // modified, for example "*notes.md — " followed by the edition name.
            Text = _bundled != null
                ? _bundled.WindowTitle
                : (IsDirty ? "*" : "") + DisplayName + " — " + Edition.DisplayName;
        }

        /// The tour this window renders, or null for an ordinary document.
        public BundledDocument? Bundled => _bundled;

        /// Bundled windows present their content and leave files untouched.
        public bool IsReadOnly => _bundled != null;

        void LoadFromDisk()
        {
            // With no path the document starts empty. A read failure becomes a markdown page
            // describing the error, and TrackDiskText runs only on a successful read.
            string raw = "";
            if (_path != null)
            {
                try
                {
                    raw = File.ReadAllText(_path, Encoding.UTF8);
                    TrackDiskText(raw);
                }
                catch (Exception ex)
                {
                    raw = "# Unable to read file\n\nCould not read `" + _path + "`.\n\n" + ex.Message;
                }
            }
            SetDocumentText(raw);
        }

        /// Normalizes any line endings to the editor's Windows form.
        static string ToEditorText(string raw) =>
            raw.Replace("\r\n", "\n").Replace("\n", "\r\n");

        void SetDocumentText(string raw)
        {
            // One CRLF anywhere marks the document as CRLF. ToEditorText first collapses CRLF to
            // LF, so "a\nb\r\nc" becomes "a\r\nb\r\nc" without producing "\r\r\n".
            _newline = raw.Contains("\r\n") ? "\r\n" : "\n";
            _savedText = ToEditorText(raw);
            _editor.LoadText(_savedText);
            _edit.ResetAutoTidy();
            // Loading replaces the text, so any pending live render is dropped. The image cache is
            // cleared so images changed on disk are read again.
            _renderTimer.Stop();
            _imageCache.Clear();
            UpdateTitle();
        }

        void RenderDocument()
        {
            if (!_ready) return;
            // Task support is passed to the page only when the window is editable. The settings
            // key is stored so OnSettingsChanged can tell when to rebuild, and the preview
            // fraction is kept as the scroll to restore on the new page.
            string html = BuildHtml(InlineLocalImages(SourceText, BaseDir, _imageCache), !IsReadOnly);
            _renderedWith = RenderSettings;
            _authorshipSent = false;
            // The old page's content is about to be replaced.
            ShowLinkStatus(null);
            _pendingScroll = _previewFraction;
            // Large local images travel as data URLs, which blow past Chromium's
            // string limit for NavigateToString — write those renders to a temp file.
            if (html.Length < 1_500_000)
            {
                _webView.CoreWebView2.NavigateToString(html);
                return;
            }
            // Pages of 1,500,000 characters or more go through one temp file per window. It is
            // created on first use, overwritten on later renders and deleted on close.
            string dir = Path.Combine(Path.GetTempPath(), "MarkdownReader");
            Directory.CreateDirectory(dir);
            _tempFile ??= Path.Combine(dir, Guid.NewGuid().ToString("N") + ".html");
            File.WriteAllText(_tempFile, html, Encoding.UTF8);
            _webView.CoreWebView2.Navigate(new Uri(_tempFile).AbsoluteUri);
        }

        async Task LiveRenderAsync()
        {
            if (!_ready) return;
            // The text goes in as base64 so quotes and line breaks can't break the script literal.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(InlineLocalImages(SourceText, BaseDir, _imageCache)));
            string result = await _webView.CoreWebView2.ExecuteScriptAsync(
                "window.mdRender ? (window.mdRender(\"" + base64 + "\"), 'ok') : ''");
            // ExecuteScriptAsync returns JSON, so success reads as "\"ok\"". An empty result means
            // the page has no mdRender yet, which falls back to a full render.
            if (result != "\"ok\"") RenderDocument();
            else { RefreshAuthorship(); await RefreshFindCountAsync(); }
        }

        // ---------- Document templates ----------

        static string UserOverrideCss()
        {
            var css = new StringBuilder(".markdown-body{");
            // An empty font setting leaves the stylesheet's own family in place.
            if (AppSettings.BodyFont.Length > 0)
                css.Append($"font-family:'{AppSettings.BodyFont}','Segoe UI',Helvetica,Arial,sans-serif;");
            css.Append($"font-size:{AppSettings.FontSize}px;");
            // Invariant culture keeps the decimal point as ".", so a line height of 1.6 never
            // becomes "1,6" under a comma locale.
            css.Append($"line-height:{AppSettings.LineHeight.ToString(CultureInfo.InvariantCulture)};");
            // A content width of 0 removes the width limit.
            css.Append(AppSettings.ContentWidth > 0 ? $"max-width:{AppSettings.ContentWidth}px;" : "max-width:none;");
            css.Append('}');
            if (AppSettings.MonoFont.Length > 0)
            {
                css.Append(".markdown-body code,.markdown-body pre,.markdown-body kbd,.markdown-body tt{");
                css.Append($"font-family:'{AppSettings.MonoFont}',Consolas,'Cascadia Mono',monospace;}}");
            }
            return css.ToString();
        }

        static string BuildHtml(string markdown, bool tasks)
        {
            // The page runs its scripts in order: options, the markdown parser, the reader and
            // bridge scripts, and finally the render call with the base64 text.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(markdown));
            return
$"<!DOCTYPE html>\n<html>\n<head>\n<meta charset=\"utf-8\">\n<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n" +
$"<style>\n{Css}\n</style>\n" +
$"<style>\n{UserOverrideCss()}\n</style>\n</head>\n<body>\n<article class=\"markdown-body\" id=\"content\"></article>\n<script>\n" +
$"window.mdOpts = {PageOptions(tasks)};\n</script>\n<script>\n{MarkedJs}\n</script>\n<script>\n{ReaderJs}\n</script>\n<script>\n{BridgeJs}\n</script>\n<script>\n" +
$"window.mdRender(\"{base64}\");\n</script>\n</body>\n</html>";
        }

        /// <summary>
        /// A page rendered from a string can't load local files, so local image
        /// references are inlined as data URLs. Each path is read once and cached,
        /// so re-renders skip the read.
        /// </summary>
        static string InlineLocalImages(string markdown, string baseDir, Dictionary<string, string> cache) =>
            ImageRef.Replace(markdown, m =>
            {
                // The match is rebuilt as group 1, then the data URL, then any group 3 text, then
                // ")". Lookups that fail are not cached, so a missing image is retried on every
                // render, and the original reference is kept.
                string path = m.Groups[2].Value;
                string tail = m.Groups[3].Success ? m.Groups[3].Value : "";
                if (!cache.TryGetValue(path, out string? dataUrl))
                {
                    dataUrl = DataUrlForLocalImage(path, baseDir);
                    if (dataUrl != null) cache[path] = dataUrl;
                }
                return dataUrl != null ? m.Groups[1].Value + dataUrl + tail + ")" : m.Value;
            });

        static string? DataUrlForLocalImage(string path, string baseDir)
        {
            // Remote, data and protocol-relative references are left for the page to load.
            string lower = path.ToLowerInvariant();
            if (lower.StartsWith("http://") || lower.StartsWith("https://")
                || lower.StartsWith("data:") || path.StartsWith("//")) return null;
            string relative;
            // Percent escapes are decoded, so "my%20pic.png" reads the file "my pic.png".
            // Malformed escapes fall back to the raw text.
            try { relative = Uri.UnescapeDataString(path); }
            catch { relative = path; }
            string full;
            byte[] bytes;
            try
            {
                // Relative paths resolve against the document's folder. Missing files, files over
                // 25,000,000 bytes and any I/O error leave the reference unchanged.
                full = Path.IsPathRooted(relative) ? relative : Path.GetFullPath(Path.Combine(baseDir, relative));
                var info = new FileInfo(full);
                if (!info.Exists || info.Length > 25_000_000) return null;
                bytes = File.ReadAllBytes(full);
            }
            catch { return null; }
            // Unknown extensions still inline, typed as application/octet-stream.
            string mime = Path.GetExtension(full).ToLowerInvariant() switch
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

        // ---------- Links ----------

        void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // Cancelling a handled link keeps the preview on the current page.
            if (HandleLink(e.Uri, newWindow: false)) e.Cancel = true;
        }

        void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // The WebView never opens its own windows. Each request is routed as a new-window
            // link.
            e.Handled = true;
            HandleLink(e.Uri, newWindow: true);
        }

        /// <returns>true when the navigation was handled and should be cancelled.</returns>
        bool HandleLink(string uri, bool newWindow)
        {
            // Relative or unparsable URIs return false and the navigation proceeds.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri? parsed)) return false;
            switch (parsed.Scheme.ToLowerInvariant())
            {
                case "http":
                case "https":
                case "mailto":
                    OpenExternal(uri);
                    return true;
                case "file":
                    string localPath = parsed.LocalPath;
                    // Navigating to this window's own temp render must proceed. Otherwise a large
                    // render would be treated as an ordinary link.
                    if (_tempFile != null && string.Equals(localPath, _tempFile, StringComparison.OrdinalIgnoreCase))
                        return false;
                    // An existing markdown file opens with its fragment minus "#", so "#setup"
                    // gives the anchor "setup". Other local files return false and load in the
                    // preview.
                    if (IsMarkdownFile(localPath) && File.Exists(localPath))
                    {
                        OpenLinkedDocument(localPath,
                            parsed.Fragment.Length > 1 ? Uri.UnescapeDataString(parsed.Fragment[1..]) : null,
                            newWindow);
                        return true;
                    }
                    return false;
                case "markdown-pro":
                    // Action links from the getting-started tour page; they are
                    // honoured only while that page is the one shown.
                    string action = uri[(uri.IndexOf(':') + 1)..].ToLowerInvariant();
                    // The action is the lower-cased text after the first colon, so
                    // "markdown-pro:Trial" gives "trial". It runs via BeginInvoke after the
                    // navigation event returns. The link is always cancelled, even when it is
                    // ignored.
                    if (IsReadOnly && _path != null
                        && AppSettings.SamePath(_path, BundledDocument.ProTour.FilePath))
                        BeginInvoke(new Action(() => ProTourAction(action)));
                    return true;
                default:
                    return false;
            }
        }

        /// Runs a markdown-pro: action link from the tour page.
        void ProTourAction(string action)
        {
            switch (action)
            {
                // Pro users see the license form, and others get a trial if one is still available
                // or the upgrade prompt otherwise.
                case "trial": if (Edition.IsPro) LicenseForm.ShowShared(this); else if (Edition.CanStartTrial) UpgradePrompt.StartTrial(this); else UpgradePrompt.Show(this); break;
                case "key": LicenseForm.ShowShared(this); break;
                default: SystemSounds.Beep.Play(); break;
            }
        }

        static bool IsMarkdownFile(string path) =>
            Program.MarkdownExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

        /// Opens a linked document here, or in its own window when asked to or when this one is read-only.
        void OpenLinkedDocument(string path, string? anchor, bool newWindow)
        {
            // Read-only windows never swap content, so their links always open a new window for
            // the full path.
            if (newWindow || IsReadOnly)
            {
                string target = Path.GetFullPath(path);
                _context.OpenWindow(target);
                return;
            }
            NavigateTo(path, anchor);
        }

        /// Relative and file URLs after decoding; anchors resolve to their documents.
        void OpenLocalLink(string href, bool newWindow)
        {
            // The fragment and query are stripped first. A bare anchor such as "#intro" leaves an
            // empty path and does nothing.
            string? anchor = null;
            int hash = href.IndexOf('#');
            if (hash >= 0)
            {
                if (hash + 1 < href.Length) anchor = Uri.UnescapeDataString(href[(hash + 1)..]);
                href = href[..hash];
            }
            int query = href.IndexOf('?');
            if (query >= 0) href = href[..query];
            if (href.Length == 0) return;

            string path;
            try
            {
                // file: URLs are parsed as URIs. Other text is decoded, slashes become the
                // platform separator, and the result resolves against BaseDir. Any path or URI
                // error drops the link.
                if (href.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    path = new Uri(href).LocalPath;
                }
                else
                {
                    string relative = Uri.UnescapeDataString(href).Replace('/', Path.DirectorySeparatorChar);
                    path = Path.GetFullPath(Path.IsPathRooted(relative) ? relative : Path.Combine(BaseDir, relative));
                }
            }
            catch (Exception ex) when (ex is UriFormatException or ArgumentException or NotSupportedException or PathTooLongException)
            {
                return;
            }

            // Folders are shown in the sidebar. Anything that is neither a markdown file nor a
            // folder is ignored.
            if (IsMarkdownFile(path) && File.Exists(path)) OpenLinkedDocument(path, anchor, newWindow);
            else if (Directory.Exists(path)) ShowFolderInSidebar(path);
        }

        static void OpenExternal(string url)
        {
            // Shell execution hands the URL to its default handler, and any failure is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
