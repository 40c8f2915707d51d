using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MarkdownReader;

sealed partial class MainForm
{
    /// <summary>
    /// Paddings and divider sizes are in logical pixels scaled to the form's DPI, so 4 becomes 6 at
    /// 144 DPI (150%).
    /// </summary>
    private void UpdateStatusBarMetrics()
    {
        _statusBar.Padding = new Padding(LogicalToDeviceUnits(4), 0, LogicalToDeviceUnits(4), 0);
        _linkStatus.Padding = new Padding(LogicalToDeviceUnits(6), 0, LogicalToDeviceUnits(6), 0);
        _statsLabel.Padding = new Padding(LogicalToDeviceUnits(4), 0, LogicalToDeviceUnits(4), 0);
        foreach (var divider in _statusDividers)
            divider.Size = new Size(LogicalToDeviceUnits(9), LogicalToDeviceUnits(14));
    }

    /// <summary>
    /// Paints the status bar to match the current theme: dark surface with light text in
    /// night mode, the familiar light-gray strip in day mode, with the standard dividers
    /// between sections.
    /// </summary>
    private void ApplyStatusBarColors(bool dark)
    {
        Color bar = dark ? Color.FromArgb(22, 27, 34) : Color.FromArgb(246, 248, 250);
        Color text = dark ? Color.FromArgb(230, 237, 243) : Color.FromArgb(31, 35, 40);
        Color muted = dark ? Color.FromArgb(139, 148, 158) : Color.FromArgb(101, 109, 118);
        Color accent = dark ? Color.FromArgb(88, 166, 255) : Color.FromArgb(9, 105, 218);
        Color line = dark ? Color.FromArgb(48, 54, 61) : Color.FromArgb(208, 215, 222);

        _statusBar.BackColor = bar;
        _statusBar.ForeColor = text;
        _linkStatus.ForeColor = _statsLabel.ForeColor = muted;
        _trialButton.ForeColor = accent;

        _statusRenderer.Line = line;
        _statusRenderer.Dim = muted;
        // The overlays are the text or accent color at low alpha. In night mode Hover is text at
        // 38/255, about 15%.
        _statusRenderer.Hover = Color.FromArgb(dark ? 38 : 26, text);
        _statusRenderer.Pressed = Color.FromArgb(dark ? 64 : 48, text);
        _statusRenderer.Checked = Color.FromArgb(dark ? 64 : 46, accent);
        foreach (var divider in _statusDividers)
            divider.LineColor = line;
        _statusBar.Invalidate();
    }

    private void UpdateStatusBar()
    {
        _trialButton.Visible = Edition.InTrial;
        _trialButton.Text = Edition.Trial.Label;
        // Invariant culture keeps the digits unlocalized, so a zoom of 1.25 shows "125%".
        _zoomButton.Text = Math.Round(_zoom * 100).ToString(CultureInfo.InvariantCulture) + "%";
        _statusBarMenuItem.Checked = AppSettings.ShowStatusBar;
    }

    /// <summary>
    /// Shows or hides the status bar by flipping its setting.
    /// </summary>
    private void ToggleStatusBar()
    {
        // Only the setting changes here. ApplyStatusBarVisibility is what shows or hides the bar.
        AppSettings.ShowStatusBar = !AppSettings.ShowStatusBar;
    }

    private void ApplyStatusBarVisibility()
    {
        bool show = AppSettings.ShowStatusBar;
        _statusBarMenuItem.Checked = show;
        // The menu check is synced even when visibility is unchanged. The bar itself is touched
        // only on a change.
        if (_statusBar.Visible == show)
            return;

        _statusBar.Visible = show;
        // A stale link URL must not reappear on its own when the bar comes back.
        if (!show)
            ShowLinkStatus(null);
    }

    private void ShowStats(int words, int characters, int minutes)
    {
        var culture = CultureInfo.CurrentCulture;
        // Counts are localized (grouping separators follow the Windows region setting).
        string text = words == 1 ? "1 word" : string.Format(culture, "{0:N0} words", words);
        if (minutes > 0)
            text += string.Format(culture, " · {0} min", minutes);
        _statsLabel.Text = text;
        _statsLabel.ToolTipText = string.Format(culture, "{0:N0} characters", characters);
    }

    private void ShowLinkStatus(string? text)
    {
        // Empty text is how the segment gets hidden, not a value to reserve width for.
        _linkStatus.Link = text ?? "";
    }

    private ToolStripMenuItem BuildTemplatesMenu()
    {
        var menu = new ToolStripMenuItem("New from &Template");
        // Rebuilt every time the menu opens, so templates saved or deleted since the last
        // visit show up without restarting the app.
        menu.DropDownItems.Add(new ToolStripMenuItem("Templates") { Enabled = false });
        menu.DropDownOpening += (_, _) =>
        {
            // Copied first, because disposing a ToolStripItem removes it from its owner's
            // collection. Looping over the live collection would skip items.
            foreach (ToolStripItem old in menu.DropDownItems.Cast<ToolStripItem>().ToList())
                old.Dispose();

            foreach (var (name, body) in Templates.BuiltIn)
                menu.DropDownItems.Add(ProItem(name, Keys.None, () => _context.OpenUntitled(Templates.Fill(body))));

            var user = Templates.UserTemplates();
            if (user.Count > 0)
                menu.DropDownItems.Add(new ToolStripSeparator());
            foreach (var (name, path) in user)
                menu.DropDownItems.Add(ProItem(name.Replace("&", "&&"), Keys.None, () => NewFromTemplateFile(path)));

            menu.DropDownItems.Add(new ToolStripSeparator());
            menu.DropDownItems.Add(ProItem("&Save as Template…", Keys.None, SaveAsTemplate));
            menu.DropDownItems.Add(ProItem("&Open Templates Folder", Keys.None, OpenTemplatesFolder));
        };
        return menu;
    }

    private void NewFromTemplateFile(string path)
    {
        try
        {
            // Read as UTF-8, and a byte-order mark, if present, is skipped.
            _context.OpenUntitled(Templates.Fill(File.ReadAllText(path, Encoding.UTF8)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileError($"Couldn't open the template \"{Path.GetFileNameWithoutExtension(path)}\".", ex);
        }
    }

    private void SaveAsTemplate()
    {
        try
        {
            // The folder must exist before the dialog opens in it.
            Directory.CreateDirectory(Templates.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileError("Couldn't create the Templates folder.", ex);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Title = "Save as Template",
            Filter = "Markdown template (*.md)|*.md",
            FileName = (_path is not null ? Path.GetFileNameWithoutExtension(_path) : "My Template") + ".md",
            InitialDirectory = Templates.Folder,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;

        try
        {
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(dialog.FileName, SourceText, new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileError($"Couldn't save \"{Path.GetFileName(dialog.FileName)}\".", ex);
        }
    }

    private void OpenTemplatesFolder()
    {
        try
        {
            Directory.CreateDirectory(Templates.Folder);
            OpenExternal(Templates.Folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileError("Couldn't create the Templates folder.", ex);
        }
    }

    // =========================================================================================
    // Integrated terminal (Pro)
    //
    // Renders the terminal page inside its own WebView2 and runs a shell over a pseudo
    // console. The terminal pane sits below the document and starts in the document's folder.
    // =========================================================================================

    private bool TerminalVisible => !_termSplit.Panel2Collapsed;

    /// <summary>The document's folder, or the home folder for an unsaved document.</summary>
    private string TerminalFolder
    {
        get
        {
            var dir = _path != null ? Path.GetDirectoryName(_path) : null;
            // GetDirectoryName gives null for a root and empty for a bare file name, and both fall
            // back to home.
            return !string.IsNullOrEmpty(dir) ? dir : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
    }

    private void BuildTerminal()
    {
        // The header: the current folder, the shell's title, the header buttons and the agent button.
        ToolStripButton HeaderButton(string text, string tip, Action onClick)
        {
            var button = new ToolStripButton(text) { ToolTipText = tip, Alignment = ToolStripItemAlignment.Right };
            button.Click += (_, _) => onClick();
            return button;
        }

        _termHeader.Items.AddRange(new ToolStripItem[]
        {
            _termFolderLabel,
            _termTitleLabel,
            HeaderButton("Close", "Hide the terminal (Ctrl+`); the session keeps running", HideTerminal),
            HeaderButton("New Session", "End this shell and start a new one in the document's folder",
                NewTerminalSession),
            HeaderButton("Go to Document Folder", "Change the shell's folder to the document's",
                GoToDocumentFolder),
            _termAgentButton,
        });

        _termAgentButton.ButtonClick += (_, _) => RunCurrentAgent();
        _termAgentButton.DropDownOpening += (_, _) => BuildAgentMenu();
        BuildAgentMenu();
        UpdateAgentButton();
        AgentsChanged += OnAgentsChanged;
        FormClosed += (_, _) => AgentsChanged -= OnAgentsChanged;

        // The WebView and the header share one panel that fills the lower pane.
        var hosting = new Panel { Dock = DockStyle.Fill };
        hosting.Controls.Add(_termView);
        hosting.Controls.Add(_termHeader);
        _termSplit.Panel2.Controls.Add(hosting);

        // Ctrl+` in the terminal view toggles the terminal.
        _termView.KeyDown += OnWebViewKeyDown;

        _termSplit.SplitterMoved += (_, _) =>
        {
            // Moves made by the animation or by LayoutTerminal set _termLayingOut and must not
            // overwrite the user's fraction. Example: height 600, distance 400 and splitter 4 give
            // (600 - 400 - 4) / 600 ≈ 0.33.
            if (_termLayingOut || !TerminalVisible || _termSplit.Height <= 0)
                return;
            // Remember the chosen size as a fraction, so it scales with the window.
            AppSettings.TerminalFraction =
                Math.Clamp((double)(_termSplit.Height - _termSplit.SplitterDistance - _termSplit.SplitterWidth)
                           / _termSplit.Height, 0.1, 0.9);
        };

        FormClosed += (_, _) =>
        {
            EndTerminalSession();
            _termAnimation.Dispose();
        };
    }

    /// <summary>Ctrl+` pressed in the terminal view.</summary>
    private void OnWebViewKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyData != (Keys.Control | Keys.Oemtilde))
            return;
        e.Handled = true;
        // Toggled after the WebView's key event returns rather than inside it.
        BeginInvoke(new Action(ToggleTerminal));
    }

    private void ToggleTerminal()
    {
        // Finishing a running animation first settles Panel2Collapsed, so TerminalVisible reflects
        // where the pane ends up.
        _termAnimation.Finish();
        if (TerminalVisible) HideTerminal(); else ShowTerminal();
    }

    private void ShowTerminal()
    {
        _termAnimation.Finish();
        if (TerminalVisible || !RequirePro())
            return;

        // Start with the splitter at the bottom edge and the terminal's minimum lifted, then
        // animate up to the remembered height; LayoutTerminal restores the minimums at the end.
        _termLayingOut = true;
        // With height 600 and splitter 4, TerminalBottom is 596, and a remembered fraction of 0.3
        // targets 600 - 4 - 180 = 416.
        int target = TerminalBottom;
        // With the minimum still in force, SetTerminalDistance would clamp the splitter above the
        // bottom edge and the pane could not grow from zero.
        _termSplit.Panel2MinSize = 0;
        SetTerminalDistance(target);
        _termSplit.Panel2Collapsed = false;

        _termAnimation.Run(target, TerminalDistance(), SetTerminalDistance, LayoutTerminal);

        UpdateToolbar();
        // ??= creates the WebView once, and later shows reuse the same task.
        _termViewInit ??= InitTerminalViewAsync();
        // The agents are probed once, in the background, for the header's agent button.
        DetectAgentsAsync(false);
        // When the page isn't ready yet, the termReady message starts the session instead.
        if (_termReady)
        {
            StartTerminalSession();
            FocusTerminal();
        }
    }

    private void HideTerminal()
    {
        _termAnimation.Finish();
        if (!TerminalVisible)
            return;
        _termLayingOut = true;
        // Lifted so the splitter can travel to the bottom edge. The pane collapses only when the
        // animation ends.
        _termSplit.Panel2MinSize = 0;
        _termAnimation.Run(_termSplit.SplitterDistance, TerminalBottom, SetTerminalDistance,
            () =>
            {
                _termSplit.Panel2Collapsed = true;
                _termLayingOut = false;
            });
        UpdateToolbar();
        if (Editing) _editor.Focus(); else _webView.Focus();
        // The session keeps running and its output keeps streaming while hidden.
    }

    /// <summary>Where the splitter rests with the terminal collapsed: the bottom edge.</summary>
    private int TerminalBottom =>
        Math.Max(_termSplit.Panel1MinSize, _termSplit.Height - _termSplit.SplitterWidth);

    /// <summary>The splitter distance for the terminal's remembered height fraction.</summary>
    private int TerminalDistance() =>
        _termSplit.Height - _termSplit.SplitterWidth
        - (int)Math.Round(_termSplit.Height * Math.Clamp(AppSettings.TerminalFraction, 0.1, 0.9));

    private void SetTerminalDistance(int distance)
    {
        try
        {
            // The upper bound goes through Math.Max because Math.Clamp throws when min exceeds
            // max. That happens when the pane is shorter than both minimums.
            _termSplit.SplitterDistance = Math.Clamp(
                distance,
                _termSplit.Panel1MinSize,
                Math.Max(_termSplit.Panel1MinSize, _termSplit.Height - _termSplit.SplitterWidth - _termSplit.Panel2MinSize));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The pane has no size yet (mid-layout).
        }
    }

    private void LayoutTerminal()
    {
        // Keeps the SplitterMoved handler from saving a fraction while these programmatic moves
        // run.
        _termLayingOut = true;
        SetTerminalDistance(TerminalDistance());
        try
        {
            // A minimum that doesn't fit the current height throws. The reclamp below still runs.
            _termSplit.Panel1MinSize = LogicalToDeviceUnits(80);
            _termSplit.Panel2MinSize = LogicalToDeviceUnits(80);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
        }
        // The new minimums may have moved the splitter; reclamp.
        SetTerminalDistance(TerminalDistance());
        _termLayingOut = false;
    }

    private async void FocusTerminal()
    {
        _termView.Focus();
        await TerminalScriptAsync("window.termFocus && window.termFocus()");
    }

    /// <summary>Mirrors the document's folder into the header's folder label.</summary>
    private void UpdateTerminalHeader()
    {
        string folder = TerminalFolder;
        _termFolderLabel.Text = TerminalShell.AbbreviatePath(folder,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), 60).Replace("&", "&&");
        _termFolderLabel.ToolTipText = folder;
    }

    /// <summary>
    /// Creates the terminal's WebView2 and wires it to the terminal page over virtual host mdr.local.
    /// </summary>
    private async Task InitTerminalViewAsync()
    {
        try
        {
            // If this fails, the view has no core, _termReady never turns true and every terminal
            // script is skipped.
            var env = await CoreWebView2Environment.CreateAsync(null, WebViewDataFolder);
            await _termView.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return;
        }

        var core = _termView.CoreWebView2;
        core.Settings.AreDefaultScriptDialogsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // With browser shortcuts off, keys like F5 or Ctrl+F reach the terminal page instead of
        // the browser.
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;

        // Requests to mdr.local are answered by OnWebResourceRequested rather than the network.
        core.AddWebResourceRequestedFilter("https://mdr.local/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnWebResourceRequested;
        core.WebMessageReceived += OnTerminalMessage;

        // Only the terminal page loads here; any other link goes to the default browser instead.
        core.NavigationStarting += (_, e) =>
        {
            // Only an exact match with TerminalUrl may load. A reload resets _termReady until the
            // page reports termReady again.
            if (e.Uri == TerminalUrl)
                _termReady = false; // a (re)load means xterm.js is starting over
            else
            {
                e.Cancel = true;
                OpenWebLink(e.Uri);
            }
        };
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            OpenWebLink(e.Uri);
        };

        core.Navigate(TerminalUrl);
    }

    /// <summary>Opens an HTTP(S) or mailto link in the default browser/client; anything else is ignored.</summary>
    private static void OpenWebLink(string uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsed) &&
            parsed.Scheme is "http" or "https" or "mailto")
            OpenExternal(uri);
    }

    /// <summary>Everything the terminal page reports: readiness, resizes, keystrokes, titles.</summary>
    private void OnTerminalMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JsonDocument doc;
        try { doc = JsonDocument.Parse(e.WebMessageAsJson); }
        catch (JsonException) { return; }

        using (doc)
        {
            var m = doc.RootElement;
            // Messages that aren't JSON objects are ignored, like those that fail to parse.
            if (m.ValueKind != JsonValueKind.Object)
                return;
            switch (Str(m, "type"))
            {
                case "termReady":
                    _termReady = true;
                    // The size is taken before the session starts, so the pseudo console opens
                    // with the page's columns and rows.
                    SetTerminalSize(m);
                    ApplyTerminalTheme();
                    if (TerminalVisible)
                    {
                        StartTerminalSession(); // a command may be waiting for xterm.js
                        // Delivers output that was buffered while the page was loading.
                        FlushTerminal();
                        FocusTerminal();
                    }
                    break;

                case "termResize":
                    SetTerminalSize(m);
                    break;

                case "termInput":
                {
                    byte[]? input;
                    try { input = Convert.FromBase64String(Str(m, "data")); }
                    catch (FormatException) { return; }

                    if (_termSession != null)
                        _termSession.Write(input);
                    else if (Array.IndexOf(input, (byte)'\r') >= 0 && TerminalVisible && Edition.IsPro)
                        // Enter after the shell ended starts a new one in the document's folder.
                        StartTerminalSession();
                    break;
                }

                case "termTitle":
                    string title = Str(m, "title").Trim();
                    // Titles over 60 characters are cut to 60 plus "…", so a 75-character title
                    // shows its first 60.
                    _termTitleLabel.Text = (title.Length > 60 ? title[..60] + "…" : title).Replace("&", "&&");
                    break;
            }
        }
    }

    private void SetTerminalSize(JsonElement m)
    {
        int cols = (int)Num(m, "cols");
        int rows = (int)Num(m, "rows");
        // Zero sizes and unchanged sizes are ignored, so the session is resized only on a real
        // change.
        if (cols <= 0 || rows <= 0 || (cols == _termCols && rows == _termRows))
            return;
        _termCols = cols;
        _termRows = rows;
        _termSession?.Resize(cols, rows);
    }

    /// <summary>Matches the page's colors to the app theme.</summary>
    private void ApplyTerminalTheme() =>
        TerminalScriptAsync("window.termSetTheme && window.termSetTheme(" + (IsDarkTheme ? "true" : "false") + ")");

    private async Task TerminalScriptAsync(string js)
    {
        if (!_termReady || _termView.CoreWebView2 is not { } core)
            return;
        try
        {
            await core.ExecuteScriptAsync(js);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // The page is going away.
        }
    }

    // Output bursts are coalesced into chunks, so a shell redrawing its whole screen costs a
    // few script calls instead of one per write.
    private async void FlushTerminal()
    {
        // The flag is cleared on entry, so output arriving during this flush posts another flush.
        Interlocked.Exchange(ref _termFlushQueued, 0);
        // This is async void. A call arriving while an earlier one awaits a script returns here,
        // and the running loop keeps taking chunks until the buffer is empty.
        if (_termFlushing || !_termReady)
            return;
        _termFlushing = true;
        try
        {
            while (_termReady && _termOutput.Take(TerminalChunk) is { } chunk)
                await TerminalScriptAsync("window.termWrite && window.termWrite(\"" + Convert.ToBase64String(chunk) + "\")");
        }
        finally
        {
            _termFlushing = false;
        }
    }

    private void WriteToTerminal(string text)
    {
        _termOutput.Append(System.Text.Encoding.UTF8.GetBytes(text), false);
        FlushTerminal();
    }

    /// <summary>
    /// Starts the shell in the document's folder if the terminal page is ready and there is
    /// no session, then types any queued command.
    /// </summary>
    private void StartTerminalSession()
    {
        if (_termSession != null || !_termReady)
            return;

        string dir = TerminalFolder;
        // The document's folder may have been deleted or renamed since it was opened.
        if (!Directory.Exists(dir))
            dir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // TerminalShell.Choose picks the shell; this only supplies the lookups: the inherited
        // PATH, the system folder and ComSpec.
        Shell shell = TerminalShell.Choose(
            TerminalShell.SplitPath(Environment.GetEnvironmentVariable("PATH")),
            Environment.SystemDirectory,
            Environment.GetEnvironmentVariable("ComSpec"),
            File.Exists);

        PseudoConsoleSession session;
        try
        {
            session = PseudoConsoleSession.Start(shell.CommandLine, dir, _termCols, _termRows);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or PlatformNotSupportedException)
        {
            // A command queued for after a session start must not wait forever for one that
            // failed; the message explains what went wrong.
            _termPendingCommand = null;
            WriteToTerminal($"\r\nThe terminal couldn't start {Path.GetFileName(shell.Path)}: {ex.Message}\r\n");
            return;
        }

        // The buffer is captured rather than read through the field. After EndTerminalSession
        // swaps in a new buffer, late output from this session lands in the closed old one and
        // never in the next session's.
        var output = _termOutput;
        session.Output += data =>
        {
            // The exchange lets only one flush be posted to the UI thread per burst. FlushTerminal
            // clears the flag.
            if (output.Append(data, true) && Interlocked.Exchange(ref _termFlushQueued, 1) == 0)
                PostToUi(FlushTerminal);
        };
        session.Ended += () => PostToUi(() => OnTerminalEnded(session));

        _termSession = session;
        _termShellKind = shell.Kind;
        session.Run();

        // A command queued before the shell started is typed now.
        string? pending = _termPendingCommand;
        if (pending != null)
        {
            _termPendingCommand = null;
            TypeInTerminal(pending);
            // An agent command that had to wait for the shell is run now; credit the agent then.
            if (_termPendingAgent is { } agent)
                NoteAgentRun(agent);
        }
        // A pending agent is dropped even when no command was waiting, so a later start can't
        // credit it.
        _termPendingAgent = null;
    }

    /// <summary>
    /// The shell exited (Ctrl+D / exit): detach it and say how to start another.
    /// </summary>
    private void OnTerminalEnded(PseudoConsoleSession session)
    {
        // An Ended from a session that New Session already replaced must not detach the new one.
        if (_termSession != session)
            return;
        _termSession = null;
        session.Dispose();
        WriteToTerminal("\r\n\x1b[2m[The shell has ended. Press Enter or click New Session to start another.]\x1b[0m\r\n");
    }

    /// <summary>Stops the shell and clears the buffer (app exit, or New Session first).</summary>
    private void EndTerminalSession()
    {
        _termPendingCommand = null;
        _termPendingAgent = null;
        if (_termSession is not { } session)
            return;
        // Cleared before Dispose, so an Ended callback from this session fails the identity check
        // in OnTerminalEnded and prints no "shell has ended" line.
        _termSession = null;
        // Closing the buffer abandons the session's undelivered output; the next session gets
        // a fresh buffer.
        _termOutput.Close();
        _termOutput = new TerminalOutput(1024 * 1024);
        session.Dispose();
    }

    /// <summary>Ends the shell (if any) and starts a fresh one; clears the xterm buffer.</summary>
    private void NewTerminalSession()
    {
        EndTerminalSession();
        _termTitleLabel.Text = "";
        // Not awaited, so the page is cleared while the new shell starts.
        TerminalScriptAsync("window.termClear && window.termClear()");
        StartTerminalSession();
        FocusTerminal();
    }

    /// <summary>
    /// Types a command line into the running session (appends a carriage return). With no
    /// session running the command is queued and the shell is started; the command is typed
    /// once it runs.
    /// </summary>
    private void TypeInTerminal(string command)
    {
        if (_termSession == null)
        {
            // Only one command waits, and a second call before the shell starts replaces the
            // first. If the page isn't ready, the command waits for termReady.
            _termPendingCommand = command;
            StartTerminalSession();
            return;
        }
        _termSession.Write(System.Text.Encoding.UTF8.GetBytes(command + "\r"));
        FocusTerminal();
    }

    private void GoToDocumentFolder() =>
        TypeInTerminal(TerminalShell.ChangeDirectory(_termSession != null ? _termShellKind : CurrentShellKind(), TerminalFolder));

    private static event Action? AgentsChanged;

    private static bool DetectingAgents => s_agentDetection != null;

    /// <summary>
    /// Probes the machine for the agents once; concurrent callers share the probe. With
    /// force, a finished detection runs again.
    /// </summary>
    private static Task DetectAgentsAsync(bool force)
    {
        // A running probe is shared even when force is set.
        if (s_agentDetection != null)
            return s_agentDetection;
        if (s_agentLocations != null && !force)
            return Task.CompletedTask;

        var done = new TaskCompletionSource();
        s_agentDetection = done.Task;
        // The event is raised at the start too, while DetectingAgents is true, so listeners can
        // show that a probe is running.
        AgentsChanged?.Invoke();
        FinishAgentDetection(done);
        return done.Task;
    }

    private static async void FinishAgentDetection(TaskCompletionSource done)
    {
        IReadOnlyList<AgentDefinition> agents = AgentCatalog.Agents;
        try
        {
            s_agentLocations = await Task.Run(() => FindAgents(agents));
        }
        finally
        {
            // A failed probe still leaves an empty map, so detection counts as finished and only
            // force runs it again.
            s_agentLocations ??= new Dictionary<string, AgentLocation>();
            // Cleared before the event so handlers see DetectingAgents as false. The task
            // completes last.
            s_agentDetection = null;
            AgentsChanged?.Invoke();
            done.SetResult();
        }
    }

    /// <summary>
    /// Finds each agent on the inherited PATH, the user's and the machine's PATH from the
    /// registry, and the agent's own known Windows folders.
    /// </summary>
    private static Dictionary<string, AgentLocation> FindAgents(IReadOnlyList<AgentDefinition> agents)
    {
        List<string> session = TerminalShell.SplitPath(Environment.GetEnvironmentVariable("PATH"));
        List<string> registry =
            [..TerminalShell.SplitPath(RegistryPath(Registry.CurrentUser, "Environment"))];
        registry.AddRange(TerminalShell.SplitPath(RegistryPath(Registry.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment")));
        List<string> extensions = TerminalShell.Extensions(Environment.GetEnvironmentVariable("PATHEXT"));
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var found = new Dictionary<string, AgentLocation>(StringComparer.Ordinal);
        foreach (AgentDefinition agent in agents)
        {
            IEnumerable<string> directories = agent.PathsFor("windows")
                .Select(p => TerminalShell.ExpandAgentPath(p, home, Environment.ExpandEnvironmentVariables));
            if (TerminalShell.FindAgent(agent.Command, session, registry, directories, extensions, File.Exists) is { } location)
                found[agent.Id] = location;
        }
        return found;
    }

    /// <summary>
    /// Before detection finishes, no agent counts as installed.
    /// </summary>
    private static bool IsInstalled(AgentDefinition agent) => s_agentLocations?.ContainsKey(agent.Id) == true;

    /// <summary>
    /// The agent the header button stands for: before detection the chosen agent (or the
    /// catalog's first), afterwards the catalog's pick given which agents are installed.
    /// </summary>
    private static AgentDefinition CurrentAgent =>
        s_agentLocations == null
            ? AgentCatalog.Agents.FirstOrDefault(a => a.Id == AppSettings.TerminalAgent) ?? AgentCatalog.Agents.FirstOrDefault()
            : AgentCatalog.Current(AgentCatalog.Agents, AppSettings.TerminalAgent, IsInstalled);
}
