using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WebKit;
using Action = System.Action;

namespace MarkdownReader;

sealed partial class MainWindow
{
    /// <summary>
    /// Shared by every window, so choosing or finding an agent in one updates the others. Each
    /// window unsubscribes when it closes.
    /// </summary>
    private static event Action AgentsChanged;

    private void BuildTerminal()
    {
        var header = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        header.AddCssClass("mdr-term-header");

        header.Append(Gtk.Image.NewFromIconName("folder-symbolic"));
        _termFolderLabel.SetEllipsize(Pango.EllipsizeMode.Middle);
        _termFolderLabel.SetXalign(0);
        header.Append(_termFolderLabel);

        // Whatever the running program labels itself (building, testing, …).
        _termTitleLabel.AddCssClass("mdr-dim");
        _termTitleLabel.SetEllipsize(Pango.EllipsizeMode.End);
        _termTitleLabel.SetMarginStart(8);
        _termTitleLabel.SetHexpand(true);
        _termTitleLabel.SetXalign(0);
        header.Append(_termTitleLabel);

        // One click runs the remembered agent, typing its command into the shell.
        // Its toggle lists the other agents, installed or not.
        _agentButton = Adw.SplitButton.New();
        _agentButton.SetLabel("Run Agent");
        _agentButton.AddCssClass("flat");
        _agentButton.SetPopover(_agentPopover);
        _agentButton.OnClicked += (_, _) => RunCurrentAgent();
        _agentPopover.OnShow += (_, _) => BuildAgentMenu();
        header.Append(_agentButton);

        header.Append(TextButton("Go to Document Folder", "Change the shell's folder to the document's", GoToDocumentFolder));
        header.Append(TextButton("New Session", "End this shell and start a new one in the document's folder", NewTerminalSession));
        header.Append(TextButton("Close", "Hide the terminal (Ctrl+`); the session keeps running", HideTerminal));

        _termPanel.Append(header);
        _termPanel.SetSizeRequest(-1, MinTerminalHeight);

        // A slide, both ways.
        _termRevealer.SetChild(_termPanel);
        _termRevealer.SetTransitionType(Gtk.RevealerTransitionType.SlideUp);
        _termRevealer.SetTransitionDuration(180);
        _termRevealer.SetRevealChild(false);
        // Invisible while closed. It is made visible just before sliding in and hidden again in
        // TerminalSlid.
        _termRevealer.SetVisible(false);
        _termRevealer.OnNotify += (_, e) =>
        {
            // The remembered height is applied only once the slide is over.
            if (e.Pspec.GetName() == "child-revealed")
                TerminalSlid();
        };

        _termPaned.SetEndChild(_termRevealer);
        _termPaned.SetResizeEndChild(false);    // resizing the window keeps the terminal's height
        // Neither side can be dragged smaller than it asks for.
        _termPaned.SetShrinkStartChild(false);
        _termPaned.SetShrinkEndChild(false);
        _termPaned.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "position" || _termLayingOut || !TerminalVisible)
                return;

            // Only the person's own drags are remembered as the terminal's share of the height.
            var total = _termPaned.GetHeight();
            if (total > 0)
                AppSettings.TerminalFraction = Math.Clamp((double)(total - _termPaned.GetPosition()) / total, 0.1, 0.9);
        };

        UpdateAgentButton();
        AgentsChanged += OnAgentsChanged;
        Closed += () => AgentsChanged -= OnAgentsChanged;
    }

    // Ctrl+grave, the usual "terminal" shortcut in editors.
    private void ToggleTerminal()
    {
        if (TerminalVisible) HideTerminal(); else ShowTerminalAsync();
    }

    private async Task ShowTerminalAsync()
    {
        // Opening is the Pro feature; closing stays free.
        if (!TerminalVisible && !await RequireProAsync())
        {
            UpdateToolbar();
            return;
        }

        if (!_termLoaded) LoadTerminalPage();

        // The panel asks for its remembered share of the height while it slides in;
        // the divider is placed once the slide is over.
        var total = _termPaned.GetHeight();
        // Keeps the divider moves made by SetPosition(-1) and the slide from being saved as the
        // person's own drag. TerminalSlid clears it.
        _termLayingOut = true;
        // With 800 px and a fraction of 0.3, it asks for 240 px, and never less than
        // MinTerminalHeight.
        _termPanel.SetSizeRequest(-1, Math.Max(MinTerminalHeight,
            (int)Math.Round(total * Math.Clamp(AppSettings.TerminalFraction, 0.1, 0.9))));
        _termPaned.SetPosition(-1);
        _termRevealer.SetVisible(true);
        _termRevealer.SetRevealChild(true);
        UpdateToolbar();
        // Not awaited; the lookup finishes in the background.
        DetectAgentsAsync(false); // looks for agents the first time the terminal opens
        // If the page isn't ready yet, its termReady message starts the session and gives it
        // focus; otherwise TerminalSlid focuses it once the panel is shown.
        if (_termReady) StartTerminalSession();
    }

    private void HideTerminal()
    {
        if (!TerminalVisible) return;

        // The panel keeps its current height while it slides out.
        _termLayingOut = true;
        // The height as shown now, so the panel doesn't jump as the divider is released.
        _termPanel.SetSizeRequest(-1, Math.Max(MinTerminalHeight, _termPanel.GetHeight()));
        _termPaned.SetPosition(-1);
        _termRevealer.SetRevealChild(false);
        UpdateToolbar();
        if (Editing) _editor.View.GrabFocus();
        else _webView.GrabFocus();
    }

    // A slide has finished one way or the other — open, back the height you chose, or shut.
    private void TerminalSlid()
    {
        // Back to the minimum so the person can later drag the terminal smaller than the height it
        // opened at.
        _termPanel.SetSizeRequest(-1, MinTerminalHeight);
        if (_termRevealer.GetChildRevealed())
        {
            var total = _termPaned.GetHeight();
            if (total > 0)
                _termPaned.SetPosition(total -
                    (int)Math.Round(total * Math.Clamp(AppSettings.TerminalFraction, 0.1, 0.9)));
            // The paned keeps a panel revealed in the same frame hidden until it lays out again;
            // only then can the terminal take the keyboard.
            GLib.Functions.IdleAdd(GLib.Constants.PRIORITY_DEFAULT_IDLE, () => { _termPaned.QueueResize(); if (_termReady) FocusTerminal(); return false; });
        }
        else if (!_termRevealer.GetRevealChild())
        {
            _termRevealer.SetVisible(false);
        }

        _termLayingOut = false;
    }

    private void FocusTerminal()
    {
        _termView.GrabFocus();
        // So a program that records focus (an editor, or tmux with focus events
        // on) sees the window come back, as it would in a terminal of its own.
        TerminalScriptAsync("window.termFocus && window.termFocus()");
    }

    // The folder the document is in — where a new shell starts, and what the header shows.
    private void UpdateTerminalHeader()
    {
        var folder = TerminalFolder;
        _termFolderLabel.SetLabel(PosixShell.AbbreviatePath(folder, Xdg.Home, 60));
        _termFolderLabel.SetTooltipText(folder);
    }

    // ---- the terminal page -------------------------------------------------
    // The page owns xterm.js and its keyboard; this side owns the pseudoterminal and the
    // folder. They talk the way the page talks to us — messages one way, JavaScript the
    // other.

    private void LoadTerminalPage()
    {
        _termLoaded = true;

        _termView = WebView.New();
        var termSettings = _termView.GetSettings();
        termSettings.SetEnableDeveloperExtras(false);
        // window.open from the page must reach us, not die with a popup blocker.
        termSettings.SetJavascriptCanOpenWindowsAutomatically(true);
        _termView.SetVexpand(true);
        _termView.SetHexpand(true);
        _termPanel.Append(_termView);

        var content = _termView.GetUserContentManager();
        content.RegisterScriptMessageHandler("mdr", null);
        content.OnScriptMessageReceived += (_, args) => OnTerminalMessage(args.Value.ToJson(0));

        // Like the reading page: links open in the default browser, nothing else navigates.
        _termView.OnDecidePolicy += (_, args) =>
        {
            // Responses and non-navigation decisions are left to WebKit's default handling.
            if (args.DecisionType == PolicyDecisionType.Response
                || args.Decision is not NavigationPolicyDecision decision)
                return false;

            var uri = decision.GetNavigationAction().GetRequest().GetUri() ?? "";
            // Only the terminal page itself loads in this view. Each load waits for a new
            // termReady.
            if (args.DecisionType == PolicyDecisionType.NavigationAction && uri == TerminalUrl)
            {
                _termReady = false;  // a fresh load; the page says it's ready again
                args.Decision.Use();
                return true;
            }

            args.Decision.Ignore();
            OpenWebLink(uri);
            return true;
        };
        // A new window asked for by the page opens its link in the browser instead.
        _termView.OnCreate += (_, args) =>
        {
            OpenWebLink(args.NavigationAction.GetRequest().GetUri() ?? "");
            // Returning null creates no new view; the link went to the browser instead.
            return null;
        };
        _termView.OnContextMenu += (_, args) =>
        {
            TrimContextMenu(args.ContextMenu);
            return false;
        };
        // A crashed web process: reload the page and let it announce itself again.
        _termView.OnWebProcessTerminated += (_, _) =>
        {
            _termReady = false;
            if (!_closed) _termView.LoadUri(TerminalUrl);
        };

        // Ctrl+Shift+C and Ctrl+Shift+V copy and paste, as in other terminals;
        // plain Ctrl+C still reaches the shell.
        var keys = Gtk.EventControllerKey.New();
        keys.SetPropagationPhase(Gtk.PropagationPhase.Capture);
        keys.OnKeyPressed += (_, args) =>
        {
            // Exactly Ctrl+Shift, with Alt not held. Only these three modifiers are compared, so
            // others such as Caps Lock don't matter.
            if ((args.State & (Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask
                               | Gdk.ModifierType.AltMask)) != (Gdk.ModifierType.ControlMask | Gdk.ModifierType.ShiftMask))
                return false;

            // With Shift held the keyval is the upper-case letter, so it is lowered before
            // matching.
            switch (Gdk.Functions.KeyvalToLower(args.Keyval))
            {
                case 'c': _termView.ExecuteEditingCommand("Copy"); return true;
                case 'v': _termView.ExecuteEditingCommand("Paste"); return true;
                default: return false;
            }
        };
        _termView.AddController(keys);

        _termView.LoadUri(TerminalUrl);
    }

    // A link in the terminal opens in the default browser; only web and mail links do.
    private static void OpenWebLink(string uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var link)) return;
        if (link.Scheme is not ("http" or "https" or "mailto")) return;
        Xdg.Open(uri);
    }

    private void OnTerminalMessage(string json)
    {
        // Messages arriving after the window closed are ignored.
        if (json == null || _closed) return;

        JsonDocument document;
        try { document = JsonDocument.Parse(json); } catch (JsonException) { return; }
        using (document)
        {
            var m = document.RootElement;
            if (m.ValueKind != JsonValueKind.Object) return;

            switch (Str(m, "type"))
            {
                case "termReady":
                    _termReady = true;
                    SetTerminalSize(m);
                    ApplyTerminalTheme();
                    if (TerminalVisible)
                    {
                        StartTerminalSession();
                        FlushTerminal();
                        FocusTerminal();
                    }
                    break;

                case "termResize":
                    SetTerminalSize(m);
                    break;

                case "termInput":
                    byte[] keys;
                    // The page sends keys as base64 because they are raw bytes, not necessarily
                    // valid text. Malformed data is ignored.
                    try { keys = Convert.FromBase64String(Str(m, "data")); }
                    catch (FormatException) { return; }

                    if (_termSession != null)
                        _termSession.Write(keys);
                    else if (Array.IndexOf(keys, (byte)13) >= 0 && TerminalVisible && Edition.IsPro)
                        // With no shell running, Enter starts a new one.
                        StartTerminalSession();
                    break;

                case "termTitle":
                    // What the running program has announced (OSC 0/2) — "make", "vim
                    // notes.md", and so on.
                    var shown = Str(m, "title").Trim();
                    // Titles longer than 60 characters are cut. A 75-character title shows its
                    // first 60 and an ellipsis.
                    _termTitleLabel.SetLabel(shown.Length > 60 ? shown[..60] + "…" : shown);
                    break;
            }
        }
    }

    private void SetTerminalSize(JsonElement m)
    {
        var cols = (int)Num(m, "cols");
        var rows = (int)Num(m, "rows");
        // Non-positive sizes are ignored, and an unchanged size isn't passed on to the session.
        if (cols <= 0 || rows <= 0 || (cols == _termCols && rows == _termRows)) return;

        _termCols = cols; _termRows = rows;
        _termSession?.Resize(cols, rows);
    }

    private void ApplyTerminalTheme()
        => TerminalScriptAsync("window.termSetTheme && window.termSetTheme(" + (Theme.IsDark ? "true" : "false") + ")");

    // Runs a script in the terminal page once it is ready; a page that went away
    // while the script ran is ignored.
    private async Task TerminalScriptAsync(string js)
    {
        if (!_termReady || _closed) return;
        try { await _termView.EvaluateJavascriptAsync(js); }
        catch (GLib.GException) { /* the page navigated away under us */ }
    }

    // ---- shell I/O ---------------------------------------------------------
    // The session's reader runs on its own thread; the page is spoken to on the
    // main thread only. Output waits in _termOutput until it is flushed to the page.

    // On the pseudoterminal's reader thread: queue a chunk of output for the page.
    // Output from a session that has since been replaced is dropped.
    private void QueueTerminalOutput(PtySession session, byte[] data)
    {
        lock (_termOutput)
        {
            // Waiting here while the backlog is full is the flow control: the shell waits
            // on the pseudoterminal while the page catches up, like any terminal. Don't
            // wait once the session is gone or the window closed — nothing will make room.
            while (_termOutputBytes > TerminalBacklog && ReferenceEquals(_termSession, session) && !_closed)
                Monitor.Wait(_termOutput, 100);
            // Checked again after waiting, since the session may have been replaced or ended while
            // this thread slept.
            if (!ReferenceEquals(_termSession, session))
                return;

            _termOutput.Enqueue(data);
            _termOutputBytes += data.Length;
            // One flush request at a time is enough; it takes everything queued.
            if (_termFlushQueued) return;
            _termFlushQueued = true;
        }
        PostToUi(FlushTerminal);
    }

    // On the main thread: write queued output into the page, one chunk at a time.
    // Only one flush runs at a time (it keeps taking chunks until the queue is empty),
    // so chunks can't overtake one another.
    private async void FlushTerminal()
    {
        // The flag is cleared before anything else, so output queued from here on posts a fresh
        // request. If a flush is already running, its loop picks that output up too.
        lock (_termOutput)
            _termFlushQueued = false;

        // Until the page is ready, output stays queued. The termReady message flushes it.
        if (_termFlushing || !_termReady) return;
        _termFlushing = true;
        try
        {
            while (_termReady && !_closed)
            {
                var chunk = TakeTerminalOutput();
                if (chunk == null) break;

                await TerminalScriptAsync("window.termWrite && window.termWrite(\""
                    + Convert.ToBase64String(chunk) + "\")");
            }
        }
        finally
        {
            _termFlushing = false;
        }
    }

    private byte[] TakeTerminalOutput()
    {
        lock (_termOutput)
        {
            if (_termOutput.Count == 0) return null;

            // Up to 64 KB a flush, so output from typing — which arrives as single
            // characters — isn't one script per keystroke.
            using var chunk = new MemoryStream();
            while (_termOutput.Count > 0 && chunk.Length + _termOutput.Peek().Length <= TerminalChunk)
                chunk.Write(_termOutput.Dequeue());
            // A single chunk larger than 64 KB is taken alone, so the queue always moves forward.
            // With 40 KB then 30 KB queued, one flush takes the 40 KB, and the next takes the 30
            // KB.
            if (chunk.Length == 0) chunk.Write(_termOutput.Dequeue());
            _termOutputBytes -= (int)chunk.Length;
            // Wakes a reader thread waiting in QueueTerminalOutput now that the backlog has
            // shrunk.
            Monitor.PulseAll(_termOutput);
            return chunk.ToArray();
        }
    }

    // Text of our own into the terminal (an error or a hint), queued like the shell's output.
    private void WriteToTerminal(string text)
    {
        lock (_termOutput)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            _termOutput.Enqueue(bytes);
            _termOutputBytes += bytes.Length;
        }
        // Our own text is queued without the backlog wait, so messages always go in.
        FlushTerminal();
    }

    // ---- sessions ----------------------------------------------------------
    // A session starts in the document's folder (or home, when there is none),
    // with the shell started as a login shell.

    private void StartTerminalSession()
    {
        // At most one session at a time, and only once the page can show its output.
        if (_termSession != null || !_termReady || _closed) return;

        var folder = TerminalFolder;
        // Falls back to home when the document's folder doesn't exist, or no longer does.
        if (!Directory.Exists(folder))
            folder = Xdg.Home;

        var shell = PosixShell.Choose(Environment.GetEnvironmentVariable("SHELL"), AgentLocator.IsExecutable);

        PtySession session;
        try
        {
            var environment = PtySession.Environment(Environment.GetEnvironmentVariables()
                .Cast<System.Collections.DictionaryEntry>()
                .ToDictionary(e => (string)e.Key, e => (string)e.Value));
            session = PtySession.Start(shell, PosixShell.LoginArgs(shell), folder, environment, _termCols, _termRows);
        }
        catch (IOException e)
        {
            // Dropped on failure so it doesn't run unexpectedly in a later session.
            _termPendingCommand = null;
            WriteToTerminal($"\r\nThe terminal couldn't start {Path.GetFileName(shell)}: {e.Message}\r\n");
            return;
        }

        // Each handler holds its own session, so output and endings from a replaced session can be
        // recognised and ignored.
        session.Output += data => QueueTerminalOutput(session, data);
        session.Ended += () => PostToUi(() => OnTerminalEnded(session));

        // Set before Run so the very first output passes the ReferenceEquals check in
        // QueueTerminalOutput instead of being dropped as coming from a stale session.
        _termSession = session;
        session.Run();

        // A command waiting for a shell is typed as soon as one exists. The shell reads it from
        // the pseudoterminal once it is ready.
        if (_termPendingCommand != null)
        {
            var command = _termPendingCommand;
            _termPendingCommand = null;
            TypeInTerminal(command);
            if (_termPendingAgent is { } agent)
                NoteAgentRun(agent);
        }
        // Cleared whether or not a command ran, so a later session never records an old agent run.
        _termPendingAgent = null;
    }

    private void OnTerminalEnded(PtySession session)
    {
        // A session already replaced by "New Session" — its own reader caught up afterwards.
        if (!ReferenceEquals(_termSession, session)) return;

        _termSession = null;
        session.Dispose();
        WriteToTerminal("\r\n\x1b[2m[The shell has ended. Press Enter or click New Session to start another.]\x1b[0m\r\n");
    }

    private void EndTerminalSession()
    {
        _termPendingCommand = null;
        _termPendingAgent = null;
        var session = _termSession;
        if (session == null) return;

        // Cleared before the backlog is emptied, so a reader thread blocked on a full backlog
        // stops waiting within its 100 ms timeout and drops its chunk instead of queuing it.
        _termSession = null;
        lock (_termOutput)
        {
            _termOutput.Clear();
            _termOutputBytes = 0;
        }
        session.Dispose();
    }

    private void NewTerminalSession()
    {
        EndTerminalSession();
        _termTitleLabel.SetLabel("");
        // Clears the page's screen so the new shell doesn't start under the old output.
        TerminalScriptAsync("window.termClear && window.termClear()");
        StartTerminalSession();
        FocusTerminal();
    }

    // The whole line goes in one write, followed by Enter; with no shell yet, it
    // waits until one has started.
    private void TypeInTerminal(string command)
    {
        if (_termSession == null)
        {
            _termPendingCommand = command;
            StartTerminalSession();
            return;
        }
        // "\r" is the Enter key as the pseudoterminal receives it.
        _termSession.Write(Encoding.UTF8.GetBytes(command + "\r"));
        FocusTerminal();
    }

    private void GoToDocumentFolder() => TypeInTerminal(PosixShell.ChangeDirectory(TerminalFolder));

    // ---- agents ------------------------------------------------------------
    // The only place a CLI agent gets involved: its command is typed into this terminal.

    private static async Task DetectAgentsAsync(bool force)
    {
        // Only one lookup runs at a time. Without force, a finished lookup is reused.
        if (s_detecting || (s_agentLocations != null && !force)) return;

        s_detecting = true;
        // Lets every window show "Looking…" while the lookup runs.
        AgentsChanged?.Invoke();
        try { s_agentLocations = await AgentLocator.FindAllAsync(force); }
        finally
        {
            // After a failed lookup, an empty result means "nothing installed" rather than "still
            // looking".
            s_agentLocations ??= new Dictionary<string, AgentLocation>();
            s_detecting = false;
            AgentsChanged?.Invoke();
        }
    }

    private static AgentLocation LocationOf(AgentDefinition agent)
        => s_agentLocations != null && s_agentLocations.TryGetValue(agent.Id, out var location) ? location : null;

    private static bool IsInstalled(AgentDefinition agent) => LocationOf(agent) != null;

    // What the button runs and the popover ticks, chosen among the installed agents
    // with the remembered one in mind; null until agents have been looked for.
    private static AgentDefinition CurrentAgent
        => s_agentLocations == null ? null : AgentCatalog.Current(AgentCatalog.Agents, AppSettings.TerminalAgent, IsInstalled);

    private void OnAgentsChanged()
    {
        UpdateAgentButton();
        if (_agentPopover.GetVisible()) BuildAgentMenu();
    }

    private void UpdateAgentButton()
    {
        var agent = CurrentAgent;
        if (agent != null)
        {
            _agentButton.SetLabel("Run " + agent.Name);
            _agentButton.SetTooltipText("Start " + agent.Name + " in this terminal (the arrow lists other AI agents)");
            return;
        }

        _agentButton.SetLabel("Run Agent");
        _agentButton.SetTooltipText(s_detecting ? "Looking for installed AI agents…" : "No AI agent is installed — choose one to install");
    }

    private void BuildAgentMenu()
    {
        var box = Gtk.Box.New(Gtk.Orientation.Vertical, 2);
        box.SetMarginTop(4);
        box.SetMarginBottom(4);

        if (s_agentLocations == null)
        {
            box.Append(Gtk.Label.New("Looking for installed agents…"));
        }
        else
        {
            var current = CurrentAgent;
            var installed = AgentCatalog.Agents.Where(IsInstalled).ToList();
            foreach (var agent in installed)
            {
                var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
                var check = Gtk.Image.NewFromIconName("object-select-symbolic");
                // Opacity 0 keeps the tick's space, so the names stay aligned.
                check.SetOpacity(agent == current ? 1 : 0);
                row.Append(check);
                var name = Gtk.Label.New(agent.Name);
                name.SetXalign(0);
                name.SetHexpand(true);
                row.Append(name);
                var vendor = Gtk.Label.New(agent.Vendor);
                vendor.AddCssClass("mdr-dim");
                row.Append(vendor);

                var button = Gtk.Button.New();
                button.SetChild(row);
                button.AddCssClass("flat");
                button.OnClicked += (_, _) => { _agentPopover.Popdown(); RunAgent(agent); };
                box.Append(button);
            }

            var missing = AgentCatalog.Agents.Where(a => !IsInstalled(a)).ToList();
            if (missing.Count > 0)
            {
                if (installed.Count > 0) box.Append(Gtk.Separator.New(Gtk.Orientation.Horizontal));
                var notInstalled = Gtk.Label.New("Not Installed");
                notInstalled.AddCssClass("mdr-dim");
                notInstalled.SetXalign(0);
                notInstalled.SetMarginStart(8);
                box.Append(notInstalled);

                foreach (var agent in missing)
                {
                    var row = Gtk.Box.New(Gtk.Orientation.Horizontal, 8);
                    var name = Gtk.Label.New(agent.Name);
                    name.AddCssClass("mdr-agent-missing");
                    name.SetXalign(0);
                    name.SetHexpand(true);
                    name.SetMarginStart(8);
                    row.Append(name);
                    var button = Gtk.Button.NewWithLabel("Install…");
                    button.AddCssClass("flat");
                    button.SetTooltipText(agent.Docs);
                    // With no install page, the button is disabled, and its tooltip is empty.
                    button.SetSensitive(agent.Docs.Length > 0);
                    button.OnClicked += (_, _) => { _agentPopover.Popdown(); InstallAgent(agent); };
                    row.Append(button);
                    box.Append(row);
                }
            }
        }

        box.Append(Gtk.Separator.New(Gtk.Orientation.Horizontal));
        var refresh = Gtk.Button.NewWithLabel(s_detecting ? "Looking…" : "Refresh");
        refresh.AddCssClass("flat");
        refresh.SetSensitive(!s_detecting);
        refresh.OnClicked += (_, _) => DetectAgentsAsync(true);
        box.Append(refresh);

        _agentPopover.SetChild(box);
    }

    private async void RunCurrentAgent()
    {
        if (!await RequireProAsync()) return;

        // The window may close while waiting for Pro or the lookup.
        if (s_agentLocations == null) await DetectAgentsAsync(false);
        if (_closed) return;

        if (CurrentAgent is { } agent)
            RunAgent(agent);
        else
            _agentPopover.Popup(); // nothing installed — let them see what to install
    }

    private void RunAgent(AgentDefinition agent)
    {
        var location = LocationOf(agent);
        if (location == null)
        {
            InstallAgent(agent);
            return;
        }

        // Remembered as the button's agent, and every window is told.
        AppSettings.TerminalAgent = agent.Id;
        AgentsChanged?.Invoke();
        if (!TerminalVisible) ShowTerminalAsync();
        TypeInTerminal(AgentLocator.CommandLine(agent, location));

        // Still null after TypeInTerminal means the command was left pending for a shell that
        // hasn't started.
        if (_termSession == null)
            // No shell to type into yet; recorded as a run once one has started and run it.
            _termPendingAgent = agent;
        else
            NoteAgentRun(agent);
    }

    private void InstallAgent(AgentDefinition agent)
    {
        if (agent.Docs.Length > 0) Xdg.Open(agent.Docs);

        WriteToTerminal($"\r\n\x1b[1m{agent.Name} isn't installed.\x1b[0m"
            + $" Install it from {agent.Docs}, then choose Refresh.\r\n");
        if (TerminalVisible) FocusTerminal();
    }

    private static Gtk.Button IconButton(string icon, string tooltip, Action onClick)
    {
        var button = Gtk.Button.NewFromIconName(icon);
        button.SetTooltipText(tooltip);
        button.AddCssClass("flat");
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    private static Gtk.Button TextButton(string label, string tooltip, Action onClick)
    {
        var button = Gtk.Button.NewWithLabel(label);
        button.SetTooltipText(tooltip);
        button.AddCssClass("flat");
        button.OnClicked += (_, _) => onClick();
        return button;
    }

    // An optional icon and text with the "PRO" badge after it. The badge label is
    // handed out so the caller can hide it.
    private static Gtk.Box BadgedLabel(string text, out Gtk.Label badge, string icon = null)
    {
        var box = Gtk.Box.New(Gtk.Orientation.Horizontal, 4);
        if (icon != null) box.Append(Gtk.Image.NewFromIconName(icon));
        // An empty text leaves just the optional icon and the badge.
        if (text.Length > 0) box.Append(Gtk.Label.New(text));

        badge = Gtk.Label.New("PRO");
        badge.AddCssClass("mdr-pro-badge");
        badge.SetValign(Gtk.Align.Center);
        box.Append(badge);
        return box;
    }

    private static Gtk.Separator Separator()
    {
        var separator = Gtk.Separator.New(Gtk.Orientation.Vertical);
        separator.SetMarginStart(3);
        separator.SetMarginEnd(3);
        return separator;
    }

    private static Gtk.MenuButton MenuButton(string label, string tooltip, Gio.MenuModel menu)
    {
        var button = Gtk.MenuButton.New();
        button.SetLabel(label);
        button.SetTooltipText(tooltip);
        button.SetMenuModel(menu);
        button.AddCssClass("flat");
        return button;
    }
}
