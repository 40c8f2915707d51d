/*
 * Builds one document window: a source editor and a WebKit preview in a horizontal split, with a
 * sidebar, a terminal panel, and find and info bars. The constructor builds the widgets, loads the
 * file and wires editor events, so each text change starts a timer that re-renders the preview.
 * The page reports back through the "mdr" script message handler. OnPageMessage parses each JSON
 * message and sends it to the outline, clipboard, link, scroll, statistics and task-box handlers.
 * Authorship tracking credits saved lines to the user, and disk changes to an agent seen in the
 * terminal or to an external writer. Cleanup runs once, when the window is unrealized.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Adw;
using Gtk;
using WebKit;

namespace MarkdownReader;

sealed partial class MainWindow
{
    public readonly Adw.ApplicationWindow Window;
    private readonly App _app;

    private string? _path;
    private readonly WebView _webView;
    private readonly WindowTitle _title = WindowTitle.New("", "");
    private readonly Paned _split = Paned.New(Orientation.Horizontal);
    private readonly SourceEditor _editor = new();
    private readonly MarkdownEditing _edit;
    private readonly UiTimer _renderTimer;
    /// <summary>
    /// Emptied in Cleanup when the window closes.
    /// </summary>
    private readonly Dictionary<string, string> _imageCache = new();
    private double _zoom = AppSettings.DefaultZoom;
    private double _appliedDefaultZoom = AppSettings.DefaultZoom;

    /// <summary>
    /// Used as the disk baseline when authorship tracking is switched on (SyncAuthorshipTracking)
    /// and when its history is cleared.
    /// </summary>
    private string _savedText = string.Empty;
    private string _newline = "\n";
    /// <summary>
    /// _ready gates every authorship push to the page in RefreshAuthorship. _pageLoaded is set each
    /// time the preview finishes loading.
    /// </summary>
    private bool _ready, _pageLoaded;
    private string _pageBase = string.Empty;
    private string _renderedWith = string.Empty;
    /// <summary>
    /// _previewFraction is fed by the page's throttled scroll messages and is kept within 0..1.
    /// </summary>
    private double _previewFraction, _pendingScroll;
    private string? _pendingAnchor;
    private (string Query, int Index)? _pendingFind;
    /// <summary>
    /// _closed is set by Cleanup. After that, page messages, authorship refreshes and web-process
    /// restarts are ignored.
    /// </summary>
    private bool _closeConfirmed, _closed;
    private readonly List<string> _back = new(), _forward = new();

    private readonly BundledDocument? _bundled;
    private ViewMode _mode;
    private int? _preSplitWidth;
    private readonly Revealer _infoBar = Revealer.New();
    private readonly Label _infoText = Label.New("");
    private readonly Box _infoButtons = Box.New(Orientation.Horizontal, 6);
    /// <summary>
    /// Maps a request token to the task waiting for the page's "contentWithImages" reply. An entry
    /// is removed when its reply arrives, when ContentHtmlWithImagesAsync finishes, or in bulk by
    /// CancelPendingContent.
    /// </summary>
    private readonly Dictionary<string, TaskCompletionSource<string>> _pendingContent = new();
    private uint _fadeTick;
    private bool _syncBusy, _syncAgain;

    // Find & replace
    private readonly Revealer _findBar = Revealer.New();
    private readonly SearchEntry _findBox = SearchEntry.New();
    private readonly Entry _replaceBox = Entry.New();
    private readonly Box _replaceItems = Box.New(Orientation.Horizontal, 4);
    private readonly Label _findCount = Label.New("");
    private string _findQuery = "";
    private bool _findInEditor;
    /// <summary>
    /// Captured at construction. If no context is current yet, it falls back to one bound to the
    /// GLib main loop.
    /// </summary>
    private readonly SynchronizationContext _ui = SynchronizationContext.Current ?? new GLib.Internal.MainLoopSynchronizationContext();

    private FileSystemWatcher? _fileWatcher;
    private UiTimer? _diskTimer;
    private int _diskRetries;
    private string? _declinedDiskText;
    private bool _deletedBarShown;
    /// <summary>
    /// Returns the selected HTML when a non-collapsed selection exists and the page offers
    /// mdSelectionHTML, and otherwise the whole content HTML. Pages without mdContentHTML fall back
    /// to the #content element, or to the body.
    /// </summary>
    private const string HtmlFragmentJs =
        "(function(){var sel=window.getSelection();var has=sel&&sel.rangeCount&&!sel.isCollapsed;" +
        "if(window.mdContentHTML){return has&&window.mdSelectionHTML?window.mdSelectionHTML():window.mdContentHTML();}" +
        "var el=document.getElementById('content');return el?el.innerHTML:document.body.innerHTML;})()";
    /// <summary>
    /// A text selection wins. Otherwise the content HTML is laid out in an off-screen 800px-wide
    /// markdown-body div, because innerText depends on rendered layout. Its text is read and the
    /// div is removed.
    /// </summary>
    private const string PlainTextJs =
        "(function(){var s=window.getSelection&&window.getSelection().toString();if(s){return s;}" +
        "if(window.mdContentHTML){var d=document.createElement('div');d.className='markdown-body';" +
        "d.style.cssText='position:absolute;left:-100000px;top:0;width:800px';d.innerHTML=window.mdContentHTML();" +
        "document.body.appendChild(d);var t=d.innerText;d.remove();return t;}" +
        "var el=document.getElementById('content');return el?el.innerText:document.body.innerText;})()";
    /// <summary>
    /// Same off-screen rendering as PlainTextJs, but the selection is ignored. It returns an empty
    /// string when neither the helper nor #content exists.
    /// </summary>
    private const string DocumentTextJs =
        "(function(){if(!window.mdContentHTML){var el=document.getElementById('content');return el?el.innerText:'';}" +
        "var d=document.createElement('div');d.className='markdown-body';" +
        "d.style.cssText='position:absolute;left:-100000px;top:0;width:800px';d.innerHTML=window.mdContentHTML();" +
        "document.body.appendChild(d);var t=d.innerText;d.remove();return t;})()";
    private bool _exporting;

    // Authorship
    private AuthorshipTracker? _authorship;
    /// <summary>
    /// The last agent launched in the terminal, with the UTC launch time and the session it ran in.
    /// DiskChangeAuthor uses it only for that same session and only within AgentRunWindow.
    /// </summary>
    private (AgentDefinition Agent, DateTime At, PtySession Session)? _agentRun;
    /// <summary>
    /// Once set, every later refresh sends data to the page, including the empty NoAuthorship
    /// payload, so marks left on the page get cleared.
    /// </summary>
    private bool _authorshipSent;
    private const string NoAuthorship = "{\"show\":false,\"authors\":[],\"lines\":[]}";

    // Page bridge
    private const string BridgeJs = """
        (function () {
          function post(m) {
            try { window.webkit.messageHandlers.mdr.postMessage(m); } catch (e) { /* no native side */ }
          }
          document.addEventListener('click', function (e) {
            if (e.defaultPrevented || (e.button !== 0 && e.button !== 1)) return;
            var a = e.target && e.target.closest ? e.target.closest('a[href]') : null;
            if (!a) return;
            var href = a.getAttribute('href') || '';
            if (!href || href.charAt(0) === '#') return;
            if (/^[a-z][a-z0-9+.-]+:/i.test(href) && !/^file:/i.test(href)) return;
            e.preventDefault();
            post({ type: 'openLink', href: href, newWindow: e.ctrlKey || e.shiftKey || e.metaKey || e.button === 1 });
          });
          var queued = false;
          window.addEventListener('scroll', function () {
            if (queued) return;
            queued = true;
            setTimeout(function () {
              queued = false;
              post({ type: 'scroll', fraction: window.mdScrollFraction ? window.mdScrollFraction() : 0 });
            }, 150);
          }, { passive: true });
        })();
        """;

    // Menus & actions
    private readonly Gio.Menu _recentMenu = Gio.Menu.New();
    private readonly Gio.Menu _templatesMenu = Gio.Menu.New();
    private readonly Gio.Menu _helpLicenseSection = Gio.Menu.New();
    private readonly Dictionary<string, Gio.SimpleAction> _actions = new();
    private readonly List<(string, string)> _shortcuts = new();
    private const string ProTourScheme = "markdown-pro:";

    // Sidebar
    private const int MinSidebarWidth = 160;
    private readonly Paned _outer = Paned.New(Orientation.Horizontal);
    private readonly Box _sidebar = Box.New(Orientation.Vertical, 0);
    private readonly Revealer _sidebarRevealer = Revealer.New();
    private readonly Stack _sidebarStack = Stack.New();
    /// <summary>
    /// One toggle per sidebar tab, so the tab index in _sidebarTab ranges over 0..2.
    /// </summary>
    private readonly ToggleButton[] _tabButtons = new ToggleButton[3];
    private readonly ListBox _outlineList = ListBox.New();
    private readonly ScrolledWindow _outlineScroll = ScrolledWindow.New();
    private readonly List<Label> _outlineLabels = new();
    private readonly Label _folderLabel = Label.New("");
    private readonly ListBox _fileList = ListBox.New();
    private List<OutlineItem> _outline = new();
    /// <summary>
    /// Starts true, so the folder tree is treated as out of date until it is first built.
    /// </summary>
    private bool _treeStale = true;
    private List<string> _folderFiles = new();
    private readonly HashSet<string> _expandedDirs = new(StringComparer.Ordinal);
    private List<FileRow> _fileRows = new();
    private int _sidebarTab;
    private UiTimer? _folderTimer;
    private int[]? _outlineLines;
    private string? _activeHeading;

    private string _folder;
    private bool _sidebarLaidOut;
    private FileSystemWatcher? _folderWatcher;
    private CancellationTokenSource? _scanCts;

    // Search
    private readonly SearchEntry _searchBox = SearchEntry.New();
    private readonly ListBox _searchResults = ListBox.New();
    private readonly Label _searchStatus = Label.New("");
    private CancellationTokenSource? _searchCts;
    private List<SearchHit> _hits = new();
    private string _searchQuery = "";
    private bool _sidebarSliding;
    private Button _zoomButton;
    private Button _trialButton;

    // Status bar
    private readonly Box _statusBar = Box.New(Orientation.Horizontal, 2);
    private readonly Label _linkLabel = Label.New("");
    private readonly Label _statsLabel = Label.New("");

    // Terminal
    private const string TerminalUrl = ResourceScheme.Base + "terminal.html";
    /// <summary>
    /// 64 * 1024 = 65,536 bytes.
    /// </summary>
    private const int TerminalChunk = 64 * 1024;
    private readonly Paned _termPaned = Paned.New(Orientation.Vertical);
    private readonly Box _termPanel = Box.New(Orientation.Vertical, 0);
    private readonly Label _termFolderLabel = Label.New("");
    private readonly Label _termTitleLabel = Label.New("");
    private readonly Popover _agentPopover = Popover.New();
    private readonly Revealer _termRevealer = Revealer.New();
    private WebView? _termView;
    private SplitButton _agentButton = null!;
    private bool _termLoaded, _termReady;
    private PtySession? _termSession;
    private int _termCols = 80;
    private int _termRows = 24;
    /// <summary>
    /// Queued terminal output chunks; _termOutputBytes holds their running byte total.
    /// </summary>
    private readonly Queue<byte[]> _termOutput = new();
    private int _termOutputBytes;
    private bool _termFlushQueued, _termFlushing;
    private string? _termPendingCommand;
    private AgentDefinition? _termPendingAgent;
    private bool _termLayingOut;
    private const int MinTerminalHeight = 80;
    /// <summary>
    /// 1 &lt;&lt; 20 = 1,048,576 bytes.
    /// </summary>
    private const int TerminalBacklog = 1 << 20;

    /// <summary>
    /// Static, so the agent lookup and its in-progress flag are shared by every window in the
    /// process.
    /// </summary>
    private static Dictionary<string, AgentLocation>? s_agentLocations;
    private static bool s_detecting;

    // Toolbar
    private ToggleButton _sidebarButton, _readButton, _editButton, _splitButton;
    private Button _backButton, _forwardButton;
    private Label _editBadge = null!;
    private ToggleButton _authorsButton = null!;
    private ToggleButton _terminalButton = null!;
    private Label _authorsBadge = null!;
    private Label _terminalBadge = null!;
    private readonly Label _editLabel = Label.New("Edit");
    private readonly Box _formatGroup = Box.New(Orientation.Horizontal, 2);
    private bool _syncingToolbar;
    private readonly PopoverMenuBar _menuBar;
    /// <summary>
    /// The last focused widget outside the menu bar. It is updated by the focus-widget notification
    /// in the constructor.
    /// </summary>
    private Widget? _paneFocus;

    public MainWindow(App app, string? path, string? initialText = null, BundledDocument? bundled = null)
    {
        _app = app;
        _path = path;
        _bundled = bundled;
        Window = Adw.ApplicationWindow.New(app.GtkApp);
        Window.SetIconName("com.eldenor.MarkdownReader");
        // Saved sizes are raised to at least 480 by 360.
        Window.SetDefaultSize(Math.Max(480, AppSettings.WindowWidth),
                              Math.Max(360, AppSettings.WindowHeight));
        // Text changes start this 250 ms timer. It fires LiveRenderAsync without awaiting it.
        _renderTimer = new UiTimer(TimeSpan.FromMilliseconds(250), () => _ = LiveRenderAsync());
        _webView = MakeWebView();
        _edit = new MarkdownEditing(_editor);
        BuildActions();
        var toolbar = BuildToolbar();
        BuildStatusBar();
        BuildFindBar();
        BuildInfoBar();
        BuildSidebar();
        BuildTerminal();

        var header = Adw.HeaderBar.New();
        _menuBar = PopoverMenuBar.NewFromModel(BuildMenu());
        header.PackStart(_menuBar);
        header.SetTitleWidget(_title);

        // The editor is the start child and the preview the end child. Both resize with the pane,
        // and neither may shrink below its minimum size.
        _split.SetStartChild(_editor.Scroller);
        _split.SetEndChild(_webView);
        _split.SetResizeStartChild(true);
        _split.SetResizeEndChild(true);
        _split.SetShrinkStartChild(false);
        _split.SetShrinkEndChild(false);
        // The terminal pane holds the document column at its top and is itself the end child of
        // the outer sidebar pane.
        _termPaned.SetStartChild(DocumentColumn());
        _outer.SetEndChild(_termPaned);
        var view = Adw.ToolbarView.New();
        view.AddTopBar(header);
        view.AddTopBar(toolbar);
        view.AddTopBar(_findBar);
        view.AddTopBar(_infoBar);
        view.SetContent(_outer);
        view.SetTopBarStyle(ToolbarStyle.Flat);
        Window.SetContent(view);

        // Saved per-file state is restored before the text is read from disk. Any initialText is
        // then inserted at offset 0, with CRLF turned into LF.
        RestoreFileState();
        LoadFromDisk();
        if (initialText is not null)
        {
            _editor.InsertText(0, initialText.Replace("\r\n", "\n"));
        }

        InitEditorInput();
        ApplyEditorStyle();
        // Clears the cached outline line numbers so they are worked out again for the new text,
        // then updates the title and starts the render timer.
        _editor.TextChanged += () =>
        {
            _outlineLines = null;
            UpdateTitle();
            _renderTimer.Start();
        };
        _editor.ModifiedChanged += UpdateTitle;
        _editor.Scrolled += SyncPreviewScroll;
        _editor.Scrolled += HighlightEditorHeading;

        LayoutSidebar();
        // An untitled document (no path) opens in split view; a file opens in read view.
        SetViewMode(_path is null ? ViewMode.Split : ViewMode.Read, force: true);
        WatchFile();
        UpdateSidebarFolder();
        UpdateToolbar();
        RefreshDynamicMenus();

        Window.OnCloseRequest += (_, _) => OnCloseRequest();
        Window.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() == "is-active" && Window.IsActive)
            {
                RefreshDynamicMenus();
            }
            // An open menu takes the focus; Edit commands chosen from it go to the pane that had it.
            else if (e.Pspec.GetName() == "focus-widget" && Window.GetFocus() is { } focus && !IsInside(focus, _menuBar))
                _paneFocus = focus;
        };
        AppSettings.Changed += OnSettingsChanged;
        Edition.Changed += OnEditionChanged;
        Adw.StyleManager.GetDefault().OnNotify += OnStyleChanged;
        // The window is unrealized as it is destroyed; the binding does not deliver "destroy" itself.
        Window.OnUnrealize += (_, _) => Cleanup();
        // The first render runs last, once every handler and setting it may use is in place.
        RenderDocument();
    }

    public string? DocumentPath => _path;
    public BundledDocument? Bundled => _bundled;
    private bool IsBundled => _bundled is not null;

    public bool IsActive => Window.IsActive;
    public void Present() => Window.Present();
    public event Action? Closed;

    private void Cleanup()
    {
        // Guarded by _closed, so a second unrealize does nothing.
        if (_closed)
        {
            return;
        }

        _closed = true;
        _renderTimer.Stop();
        // The settings, edition and style events outlive the window; unsubscribing stops them
        // calling into a window that is gone.
        AppSettings.Changed -= OnSettingsChanged;
        Edition.Changed -= OnEditionChanged;
        Adw.StyleManager.GetDefault().OnNotify -= OnStyleChanged;
        DisposeDocumentWatching();
        DisposeSidebar();
        EndTerminalSession();
        // Cancels any waiting export request; ContentHtmlWithImagesAsync sees the cancelled task
        // and returns without its result.
        CancelPendingContent();
        AppSettings.Flush();
        _imageCache.Clear();
        _editor.Dispose();
        Closed?.Invoke();
        _app.Quit();   // a no-op while another window is still open
    }

    private WebView MakeWebView()
    {
        var web = WebView.New();
        var settings = web.GetSettings();
        settings.SetEnableDeveloperExtras(false);
        settings.SetJavascriptCanOpenWindowsAutomatically(false);
        settings.SetPrintBackgrounds(true);
        settings.SetEnableBackForwardNavigationGestures(false);
        web.SetHexpand(true);
        web.SetVexpand(true);
        web.OnDecidePolicy += (_, e) => DecidePolicy(e.Decision, e.DecisionType);
        // Returning null refuses every request to open a new web view, such as a script or link
        // asking for a popup.
        web.OnCreate += (_, _) => null;
        web.OnContextMenu += (_, e) =>
        {
            TrimContextMenu(e.ContextMenu);
            // False lets WebKit still show the menu that TrimContextMenu pruned.
            return false;
        };
        web.OnLoadChanged += async (_, e) =>
        {
            // Only the finished stage matters. Authorship marks and the saved scroll position are
            // reapplied, and a search open on the preview runs again on the new page.
            if (e.LoadEvent != LoadEvent.Finished)
            {
                return;
            }
            _pageLoaded = true;
            RefreshAuthorship();
            await ApplyPendingPositionAsync();
            if (_findBar.GetRevealChild() && !_findInEditor && _findQuery.Length > 0)
            {
                await RunFindAsync(0);
            }
        };
        web.OnWebProcessTerminated += (_, _) =>
        {
            // A crashed web process is replaced by rendering again, unless the window is closing.
            if (!_closed)
            {
                RenderDocument();
            }
        };
        InitBridge(web);
        return web;
    }

    /// <summary>
    /// Needs the Pro edition, the tracking setting, a saved path and a document that is not
    /// bundled.
    /// </summary>
    private bool TracksAuthorship =>
        Edition.IsPro && AppSettings.TrackAuthorship && _path is not null && !IsBundled;

    private static bool ShowsAuthorship => Edition.IsPro && AppSettings.ShowAuthorship;

    private static Author? s_human;
    /// <summary>
    /// Built lazily once and cached in a static, so all windows share the same human author.
    /// </summary>
    private static Author Human => s_human ??= Authorship.Human(LoginName(), UserFullName());

    private static IEnumerable<Author> KnownAuthors =>
        Authorship.KnownAuthors(Human, AgentCatalog.Agents);

    private void ToggleShowAuthorship() => AppSettings.ShowAuthorship = !AppSettings.ShowAuthorship;

    /// <summary>
    /// Record that the document on disk is now this text.
    /// </summary>
    private void TrackDiskText(string raw)
    {
        // With tracking off, any existing tracker is dropped.
        if (!TracksAuthorship)
        {
            _authorship = null;
            return;
        }
        // The same file is already tracked, so the new disk text is recorded as a change by
        // DiskChangeAuthor. Otherwise (first load or a different path) a fresh tracker opens,
        // dated by the file's write time.
        if (_authorship is not null && AppSettings.SamePath(_authorship.DocumentPath, _path))
        {
            RecordDiskChange(raw, DiskChangeAuthor());
            return;
        }
        _authorship = AuthorshipTracker.Open(_path, raw, FileTime(_path), KnownAuthors);
    }

    /// <summary>
    /// Attribute whatever is on disk now to <paramref name="author"/>.
    /// </summary>
    private void RecordDiskChange(string raw, Author author)
    {
        // Writes nothing when tracking is off or there is no tracker yet.
        if (TracksAuthorship)
        {
            _authorship?.Record(raw, author, DateTimeOffset.UtcNow);
        }
    }

    private void RecordSave(string path, string text)
    {
        // Tests its conditions directly instead of TracksAuthorship, which also needs _path set;
        // here the path passed in is what counts.
        if (!Edition.IsPro || !AppSettings.TrackAuthorship || IsBundled)
        {
            return;
        }
        // A missing tracker is created for the path; a tracker for another path moves there.
        // Either way the saved text is credited to the user at the current time.
        if (_authorship is null)
        {
            _authorship = AuthorshipTracker.ForNewDocument(path, KnownAuthors);
        }
        else if (!AppSettings.SamePath(_authorship.DocumentPath, path))
        {
            _authorship.MoveTo(path);
        }
        _authorship.Record(text, Human, DateTimeOffset.UtcNow);
        RefreshAuthorship();
    }

    /// <summary>
    /// The agent a disk write came from, if the terminal can say: one still running,
    /// or one that ran in this session a short while ago.
    /// </summary>
    private Author DiskChangeAuthor()
    {
        // First choice is an agent seen among the session's foreground programs. Next is an agent
        // launched from this same session within AgentRunWindow. With no terminal, or neither of
        // those, the change is credited as external.
        var session = _termSession;
        if (session is not null)
        {
            var running = Authorship.RunningAgent(AgentCatalog.Agents, session.ForegroundPrograms());
            if (running is not null)
            {
                return Authorship.Agent(running);
            }
            // ReferenceEquals stops a run noted in an earlier terminal session from matching after
            // the terminal is restarted.
            if (_agentRun is (var agent, var at, var from) && ReferenceEquals(from, session)
                && DateTime.UtcNow - at < AgentRunWindow)
            {
                return Authorship.Agent(agent);
            }
        }
        return Authorship.External;
    }

    private void NoteAgentRun(AgentDefinition agent)
    {
        var session = _termSession;
        // With no terminal session nothing is noted, so DiskChangeAuthor has no launched agent to
        // fall back on.
        if (session is not null)
        {
            _agentRun = (agent, DateTime.UtcNow, session);
        }
    }

    private void SyncAuthorshipTracking()
    {
        if (!TracksAuthorship)
        {
            _authorship = null;
        }
        else
        {
            // ??= keeps an existing tracker; a new one opens against the last saved text.
            _authorship ??= AuthorshipTracker.Open(_path, _savedText, FileTime(_path), KnownAuthors);
        }
        RefreshAuthorship();
    }

    private static DateTimeOffset FileTime(string? path)
    {
        try
        {
            // The write time is read as UTC; on an I/O or permission error the current time is
            // used instead.
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path!), TimeSpan.Zero);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DateTimeOffset.UtcNow;
        }
    }

    private async Task ClearAuthorshipHistoryAsync()
    {
        var tracker = _authorship;
        // Without a tracker or any recorded author there is nothing to clear, so an info dialog is
        // shown instead.
        if (tracker is null || !tracker.HasAuthors)
        {
            await Dialogs.InfoAsync(Window, $"\"{DisplayName}\" has no authorship history.", "");
            return;
        }
        var sidecar = tracker.SidecarPath;
        if (!await Dialogs.ConfirmAsync(Window, "Clear authorship history?",
                $"The record of who wrote each line of \"{DisplayName}\" is deleted (.markdown-reader/{Path.GetFileName(sidecar)}). The document itself doesn't change.",
                "Clear", true))
        {
            return;
        }
        // A failed delete is reported, but the refresh below still runs so the view matches
        // whatever the tracker now holds.
        try
        {
            tracker.Clear(_savedText);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(Window, "Couldn't delete the authorship history", ex.Message);
        }
        RefreshAuthorship();
    }

    private void RefreshAuthorship()
    {
        if (_closed)
        {
            return;
        }
        // Preview credits the editor's current text, unsaved changes included, as of now. Null
        // without a tracker.
        var lines = _authorship?.Preview(_editor.Text, Human, DateTimeOffset.UtcNow);
        var hasAuthors = lines is not null && lines.Any(l => l.AuthorId is not null);
        // Gutter marks appear only in an editing view, with authors present and the show setting
        // on; otherwise they are cleared.
        _editor.ShowAuthors(hasAuthors && ShowsAuthorship && Editing ? LineKinds(lines!) : null);
        // Nothing is sent before the page is ready. Nothing is sent either while there are no
        // authors, unless data was sent earlier and now has to be cleared.
        if (!_ready || (!hasAuthors && !_authorshipSent))
        {
            return;
        }
        _authorshipSent = true;
        var json = hasAuthors ? _authorship!.PageData(lines!, ShowsAuthorship, Human) : NoAuthorship;
        _ = RunScriptAsync($"window.mdSetAuthorship && window.mdSetAuthorship({json})");
    }

    private List<string?> LineKinds(IReadOnlyList<AttributedLine> lines) =>
        lines.Select(l =>
        {
            var id = l.AuthorId;
            // Lines with no author, and blank lines (hash equal to BlankHash), get no kind and so
            // no mark.
            return id is null || l.Hash == BlankHash ? null : _authorship!.KindOf(id);
        }).ToList();

    private static string LoginName()
    {
        var name = Environment.GetEnvironmentVariable("USER");
        // $USER when set and non-empty, otherwise the runtime's user name.
        return name is { Length: > 0 } ? name : Environment.UserName;
    }

    /// <summary>The account's full name (GECOS), falling back to the login name.</summary>
    private static string UserFullName()
    {
        // getpwuid returns a pointer to the passwd entry, 0 when there is none. The GECOS string
        // pointer is read at PasswdGecosOffset inside it.
        var info = Libc.getpwuid(Libc.getuid());
        if (info != 0)
        {
            var gecos = Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(info, Libc.PasswdGecosOffset));
            // Only the first comma field is kept; a GECOS of ",Office" gives an empty name, so the
            // login name is used.
            var name = gecos?.Split(',')[0].Trim(); // "Full Name,Office,Phone,..."
            if (name is { Length: > 0 })
            {
                return name;
            }
        }
        return LoginName();
    }

    private void InitBridge(WebView web)
    {
        var content = web.GetUserContentManager();
        // The name matches window.webkit.messageHandlers.mdr used by BridgeJs; each message
        // arrives as a JS value and is turned into JSON text.
        content.RegisterScriptMessageHandler("mdr", null);
        content.OnScriptMessageReceived += (_, e) => OnPageMessage(e.Value.ToJson(0));
    }

    /// <summary>Messages the page posts through the "mdr" handler.</summary>
    private void OnPageMessage(string? json)
    {
        // Null payloads, closed windows, malformed JSON and non-object messages are dropped, and
        // unknown types match no case. Str and Num return "" and 0 for missing fields.
        if (json is null || _closed)
        {
            return;
        }
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            return;
        }
        using (doc)
        {
            var m = doc.RootElement;
            if (m.ValueKind != JsonValueKind.Object)
            {
                return;
            }
            switch (Str(m, "type"))
            {
                case "outline":
                    UpdateOutline(ParseOutline(m));
                    HighlightEditorHeading();
                    break;
                case "activeHeading":
                    // In edit-only mode the preview is hidden, so its heading tracking is ignored.
                    if (_mode == ViewMode.Edit)
                    {
                        break;
                    }
                    SetActiveHeading(m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
                        ? id.GetString() : null);
                    break;
                case "contentWithImages":
                    // Only a token still waiting gets the HTML; replies after a timeout find no
                    // entry and are dropped.
                    if (_pendingContent.Remove(Str(m, "token"), out var reply))
                    {
                        reply.TrySetResult(Str(m, "html"));
                    }
                    break;
                case "stats":
                    ShowStats((int)Num(m, "words"), (int)Num(m, "characters"), (int)Num(m, "readingMinutes"));
                    break;
                case "copySection":
                    var html = Str(m, "html");
                    // An empty fragment leaves the clipboard untouched.
                    if (html.Length > 0)
                    {
                        ClipboardHelper.SetHtmlAndText(Window, StyledFragment(html), Str(m, "text"));
                    }
                    break;
                case "openLink":
                    OpenLocalLink(Str(m, "href"),
                        m.TryGetProperty("newWindow", out var newWindow) && newWindow.ValueKind == JsonValueKind.True);
                    break;
                case "scroll":
                    _previewFraction = Math.Clamp(Num(m, "fraction"), 0.0, 1.0);
                    break;
                case "linkHover":
                    ShowLinkStatus(m.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String
                        ? text.GetString() : null);
                    break;
                case "toggleTask":
                    ToggleTask((int)Num(m, "start"), (int)Num(m, "end"), (int)Num(m, "index"),
                        m.TryGetProperty("checked", out var isChecked) && isChecked.ValueKind == JsonValueKind.True);
                    break;
            }
        }
    }

    /// <summary>
    /// Tick or clear a task box clicked in the preview. A document that had no unsaved
    /// changes is written straight back to disk.
    /// </summary>
    private void ToggleTask(int start, int end, int index, bool check)
    {
        var source = _editor.Text;
        // Bundled documents are never changed: -1 takes the re-render path. Find returns -1 when
        // no task marker sits at that place in the source.
        var at = IsBundled ? -1 : TaskMarker.Find(source, start, end, index);
        if (at < 0)
        {
            // Re-rendering puts the preview's box back to match the unchanged source.
            _ = LiveRenderAsync();
            return;
        }
        var mark = check ? "x" : " ";
        // Compared case-insensitively, so "X" already counts as ticked and a repeat click does
        // nothing.
        if (string.Equals(source.Substring(at, 1), mark, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Only a document with no unsaved changes is written back, so a click never saves edits
        // made by hand.
        var wasClean = !IsDirty;
        _editor.ReplaceRange(at, 1, mark);
        if (wasClean && _path is not null)
        {
            WriteTo(_path);
        }
    }

    private async Task<string> ContentHtmlWithImagesAsync()
    {
        var html = "";
        var token = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so completing the task inside the message handler
        // doesn't run the rest of this method inline.
        var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingContent[token] = reply;
        try
        {
            // The script returns 'ok' only when the page has mdStartContentWithImages. The result
            // arrives later as a "contentWithImages" message carrying the same token.
            var started = await ScriptStringAsync(
                $"window.mdStartContentWithImages ? (window.mdStartContentWithImages({JsonSerializer.Serialize(token)}), 'ok') : ''") == "ok";
            if (started)
            {
                // Waits at most ContentImagesTimeout. A timeout, a cancelled task or an empty
                // reply falls through to ContentHtmlAsync.
                started = await Task.WhenAny(reply.Task, Task.Delay(ContentImagesTimeout)) == reply.Task;
            }
            if (started && !reply.Task.IsCanceled && (html = await reply.Task) is { Length: > 0 })
            {
                return html;
            }
        }
        finally
        {
            // Removing the token on every path means a late reply finds nothing to complete.
            _pendingContent.Remove(token);
        }

        return await ContentHtmlAsync();
    }

    private void CancelPendingContent()
    {
        foreach (var reply in _pendingContent.Values)
        {
            // Waiters see a cancelled task instead of waiting forever.
            reply.TrySetCanceled();
        }
        _pendingContent.Clear();
    }

    private static List<OutlineItem> ParseOutline(JsonElement m)
    {
        var items = new List<OutlineItem>();
        if (!m.TryGetProperty("items", out var array) || array.ValueKind != JsonValueKind.Array)
        {
            return items;
        }
        foreach (var item in array.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            // Entries without an id are skipped. Levels are clamped to 1..6, so 9 becomes 6 and a
            // missing level (0) becomes 1.
            var id = Str(item, "id");
            if (id.Length > 0)
            {
                items.Add(new OutlineItem(id, Math.Clamp((int)Num(item, "level"), 1, 6), Str(item, "text")));
            }
        }
        return items;
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Anything that is not a finite JSON number yields 0.
    /// </summary>
    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetDouble(out var d) && double.IsFinite(d) ? d : 0;
}
