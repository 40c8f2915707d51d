using System.ComponentModel;
using System.Diagnostics;
using System.Security;

namespace MarkdownReader;

/// <summary>
/// Owns every live document window. A document sits in an ordinary
/// <see cref="MainForm"/>; only spawning and closing belong here, so a Quit
/// that cancels in one window leaves the others untouched.
///
/// Closing the last window ends the process, except when Markdown Pro is
/// unlocked: then a tray icon keeps the process running with no windows.
/// Quit closes every window; Cancel in any of them aborts the whole quit.
/// </summary>
internal sealed class MultiWindowContext : ApplicationContext
{
    /// <summary>
    /// Set while a quit or a session-ending close is under way; WindowClosing then leaves the
    /// recorded session alone, so windows closing one by one can't overwrite it with an ever
    /// shorter list.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// Once set, the last window closing ends the process even under Pro, instead of falling back
    /// to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>True while an update download owns the windows; closing the
    /// last one mustn't end the process under it.</summary>
    private bool _holdOpen;
    /// <summary>
    /// Keeps a second open dialog from stacking on the first, e.g. a forwarded launch and a tray
    /// double-click both asking for files.
    /// </summary>
    private bool _choosingFiles;
    private readonly List<MainForm> _windows = [];
    private readonly Updater _updater;
    private NotifyIcon? _tray;

    /// <summary>Re-checks the trial and the licence while the app runs.</summary>
    private readonly System.Windows.Forms.Timer _trialTimer = new() { Interval = 10 * 60 * 1000 };

    /// <summary>Whether a saved key counted as licensed at the last check.</summary>
    private bool _licensed = Edition.IsLicensed;

    /// <summary>
    /// The UI thread's context; forwarded files and deferred checks are posted
    /// through it.
    /// </summary>
    private readonly SynchronizationContext _ui =
        SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();

    public MultiWindowContext()
    {
        _updater = new Updater(this);
        // A Windows Forms timer ticks on the UI thread, so CheckTrial can touch windows directly;
        // the interval is 10 × 60 × 1000 = 600,000 ms, ten minutes.
        _trialTimer.Tick += (_, _) => CheckTrial();
        _trialTimer.Start();
    }

    /// <summary>
    /// Decides whether the application keeps running. Pro sits in the tray
    /// between windows; Reader lives only as long as its windows. The first
    /// window is opened by Program.
    /// </summary>
    public bool Start()
    {
        // Program opens the first windows before calling Start; any open window needs the message
        // loop whatever the edition.
        if (_windows.Count > 0) return true;

        // Reader with no window, e.g. after the file dialog was cancelled: false skips
        // Application.Run and Main returns.
        if (!Edition.IsPro) return false;

        ShowTray();
        // Posted so it runs only once Application.Run is pumping; the check may end the thread,
        // and there is no loop to end before then.
        _ui.Post(_ => CheckTrial(), null);
        return true;
    }

    public void OpenWindow(string? path)
    {
        // The Guide and the Pro tour are supplied inside the app and always
        // open from the bundled copy.
        if (path != null)
        {
            // Checked before the duplicate search: a bundled path named on the command line, in
            // the session or in the recents goes through OpenBundled, which reuses its window and
            // refreshes the copy from the resources.
            var bundled = Array.Find(BundledDocument.All, d => AppSettings.SamePath(d.FilePath, path));
            if (bundled != null)
            {
                OpenBundled(bundled);
                return;
            }
        }

        // The same file shows one window: a second copy could only race the
        // first over who last saved it.
        if (path != null)
        {
            // Only windows that aren't read-only count as a match, so a path shown only read-only
            // gets a new window.
            var existing = _windows.Find(w => !w.IsReadOnly && w.DocumentPath != null
                                              && AppSettings.SamePath(w.DocumentPath, path));
            if (existing != null)
            {
                BringForward(existing);
                return;
            }
        }

        // Bundled documents and files already open return early, so only a newly opened file
        // enters the recent list.
        if (path != null)
            AppSettings.AddRecent(path);
        Track(new MainForm(this, path));
    }

    /// <summary>Opens an untitled window, optionally filled with <paramref name="text"/>.</summary>
    public void OpenUntitled(string? text)
    {
        Track(new MainForm(this, null, text));
    }

    /// <summary>Opens the User Guide, at <paramref name="anchor"/> when one is given.</summary>
    public void OpenGuide(string? anchor)
    {
        OpenBundled(BundledDocument.UserGuide, anchor);
    }

    /// <summary>Opens the Markdown Pro tour.</summary>
    public void OpenProTour()
    {
        OpenBundled(BundledDocument.ProTour);
    }

    private void OpenBundled(BundledDocument bundled, string? anchor = null)
    {
        // Each bundled document is one static instance, so identity is enough to find its window.
        var shown = _windows.Find(w => ReferenceEquals(w.Bundled, bundled));
        if (shown != null)
        {
            BringForward(shown);
            shown.ShowSection(anchor);
            return;
        }

        string path;
        // Extract rewrites the file only when its bytes differ from the bundled copy.
        try { path = bundled.Extract(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Form.ActiveForm, bundled.Description + " couldn't be opened.\n\n" + ex.Message,
                            "Markdown Reader", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var window = new MainForm(this, path, bundled: bundled);
        // The section is set before Track shows the window.
        window.ShowSection(anchor);
        Track(window);
    }

    /// <summary>Restores a minimized window before activating it.</summary>
    private static void BringForward(Form form)
    {
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Activate();
    }

    /// <summary>Files handed over by a later launch of the app; handled on the UI thread.</summary>
    public void OpenForwarded(IReadOnlyList<string> files)
    {
        // Received is raised off the UI thread; posting brings the work back before any window or
        // list is touched.
        _ui.Post(_ =>
        {
            // Files are tested when the post runs, not when they were sent; ones gone by then are
            // dropped.
            var existing = files.Where(File.Exists).ToList();

            if (existing.Count > 0)
            {
                foreach (var file in existing)
                    OpenWindow(file);
                return;
            }

            // Nothing usable arrived: bring a window forward, or ask for files.
            if (_windows.Count > 0)
                BringForward(_windows[^1]);
            else
                ChooseAndOpen();
        }, null);
    }

    /// <summary>Asks the user for documents; returns none while the dialog is already up.</summary>
    public IReadOnlyList<string> AskForFiles()
    {
        // Callers treat an empty list as "nothing chosen", so a refused second dialog opens
        // nothing.
        if (_choosingFiles) return [];

        _choosingFiles = true;
        try
        {
            using var dialog = Program.MakeOpenDialog();
            return dialog.ShowDialog() == DialogResult.OK ? dialog.FileNames : [];
        }
        finally { _choosingFiles = false; }
    }

    /// <summary>Asks for files and opens each of them.</summary>
    private void ChooseAndOpen()
    {
        foreach (var file in AskForFiles())
            OpenWindow(file);
    }

    /// <summary>
    /// Tracks a new window: the tray icon hides while a window is open and
    /// comes back, or the process ends, when the last one closes.
    /// </summary>
    private void Track(MainForm form)
    {
        _windows.Add(form);
        // The tray is hidden whenever at least one window is open.
        HideTray();

        form.FormClosed += (_, _) =>
        {
            _windows.Remove(form);
            // During an update, CloseAll empties the list on purpose; FinishUpdate decides what
            // happens next instead.
            if (_windows.Count == 0 && !_holdOpen)
                LastWindowClosed();
        };
        // Each window's first show rechecks, so a trial-end notice held back for lack of an owner
        // appears now.
        form.Shown += (_, _) => CheckTrial();
        form.Show();
    }

    /// <summary>
    /// The final document window is gone: show the tray icon when Pro is
    /// unlocked; otherwise the process has nothing left to do.
    /// </summary>
    private void LastWindowClosed()
    {
        // _exiting is set by Quit, an installing update, or a close the user didn't start (such as
        // a system shutdown); then even Pro exits rather than going to the tray.
        if (Edition.IsPro && !_exiting)
            ShowTray();
        else
            ExitThread();
    }

    private void ShowTray()
    {
        // Built once and reused; only Pro paths ever reach here.
        if (_tray == null)
            _tray = MakeTray();
        _tray.Visible = true;
    }

    private void HideTray()
    {
        if (_tray != null)
            _tray.Visible = false;
    }

    /// <summary>
    /// The Pro icon: what's left of the process with no windows: start a
    /// document, open one, see what's recent, quit.
    /// </summary>
    private NotifyIcon MakeTray()
    {
        var menu = new ContextMenuStrip();

        menu.Items.Add(new ToolStripMenuItem("&New Document", null, (_, _) =>
        {
            // The edition can change while the icon is up, e.g. when the trial ends, so New is
            // checked at click time.
            if (Edition.IsPro) OpenWindow(null);
        }));
        menu.Items.Add(new ToolStripMenuItem("&Open…", null, (_, _) => ChooseAndOpen()));

        var recent = new ToolStripMenuItem("Open &Recent");
        recent.DropDown.ShowItemToolTips = true;
        recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        recent.DropDownOpening += (_, _) =>
        {
            // Rebuilt on every opening so it shows the current recents; copied first because
            // disposing an item takes it out of the collection being walked.
            foreach (var item in recent.DropDownItems.Cast<ToolStripItem>().ToList()) item.Dispose();

            foreach (var path in AppSettings.RecentFiles)
            {
                // A single & would become a mnemonic and vanish from the label; doubling shows it
                // as written.
                var item = new ToolStripMenuItem(Path.GetFileName(path).Replace("&", "&&")) { ToolTipText = path };
                item.Click += (_, _) =>
                {
                    // A document can move or vanish before it's picked out of the
                    // tray; its entry then goes from the list.
                    if (File.Exists(path)) OpenWindow(path);
                    else AppSettings.RemoveRecent(path);
                };
                recent.DropDownItems.Add(item);
            }

            if (AppSettings.RecentFiles.Count == 0)
                recent.DropDownItems.Add(new ToolStripMenuItem("No Recent Documents") { Enabled = false });
        };
        menu.Items.Add(recent);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem("&Quit", null, (_, _) => QuitAll()));

        // The running binary's icon, same as the window in the title bar.
        var tray = new NotifyIcon { Text = "Markdown Pro", ContextMenuStrip = menu };

        // ProcessPath can be null, so the WinForms executable path stands in.
        try { tray.Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch (Exception ex) when (ex is ArgumentException or IOException)
        {
            tray.Icon = SystemIcons.Application;
        }

        // Double-clicking the icon asks for documents to open.
        tray.DoubleClick += (_, _) => ChooseAndOpen();

        return tray;
    }

    /// <summary>Runs on the UI thread; re-checks the licence and the trial.</summary>
    private void CheckTrial()
    {
        // RecheckLicense is async void and may return before the server answers; the rest of this
        // method works from the state before that answer, and a revocation is handled later inside
        // RecheckLicense.
        RecheckLicense();
        var trialChanged = Edition.RefreshTrial();

        // A change in the licence counts as an edition change too.
        var licensed = Edition.IsLicensed;
        // A licence gained or lost between checks is reported through the same NotifyChanged as a
        // trial change.
        if (licensed != _licensed)
        {
            _licensed = licensed;
            trialChanged = true;
        }

        // The end of the trial is announced once, when a window can show it.
        if (Edition.TrialEnded && !AppSettings.TrialEndNoticeShown && _windows.Count > 0)
        {
            // Set before the dialog opens: the dialog pumps messages, and a timer tick while it is
            // up would otherwise show it a second time.
            AppSettings.TrialEndNoticeShown = true;
            // ActiveForm is null while the app isn't in the foreground; the newest window then
            // owns the dialog.
            UpgradePrompt.ShowTrialEnded(Form.ActiveForm ?? _windows[^1]);
        }

        if (trialChanged)
            Edition.NotifyChanged();

        // Without Pro there is no tray, so with no windows nothing is left to run.
        if (!Edition.IsPro && _windows.Count == 0 && !_holdOpen)
            ExitThread();
    }

    /// <summary>
    /// Asks the licensing server about the saved key and reports a key that is
    /// no longer valid.
    /// </summary>
    private async void RecheckLicense()
    {
        // Only an Invalid answer acts; any other result leaves things as they are.
        if (await Edition.RecheckAsync(false) is not LicenseResult.Invalid invalid)
            return;

        _licensed = Edition.IsLicensed;

        if (_windows.Count > 0)
            UpgradePrompt.ShowLicenseRevoked(Form.ActiveForm ?? _windows[^1], invalid.Reason);
        else if (!Edition.IsPro && !_holdOpen)
            ExitThread();
    }

    /// <summary>
    /// A window is closing. Only Quit's close steers the rest of the run;
    /// closing one document closes a document, and the process keeps whatever
    /// other life it had, a window or the tray.
    /// </summary>
    public void WindowClosing(MainForm form, CloseReason reason)
    {
        // A close the user didn't start, such as a system shutdown, means the whole process is
        // going.
        if (reason != CloseReason.UserClosing)
            _exiting = true;

        // During a quit the session was recorded once, before the first window closed; recording
        // again would drop the windows already gone.
        if (_quitting) return;
        if (reason == CloseReason.UserClosing && _windows.Count > 1) return;

        // A user closing the last window records the session without starting a quit; any other
        // close marks a quit, so the remaining windows don't record again.
        _quitting = reason != CloseReason.UserClosing;
        RecordSession();
    }

    /// <summary>Application ▸ Quit: steer the whole process down.</summary>
    public void QuitAll()
    {
        // Set before any window closes, so the last FormClosed exits instead of showing the tray.
        _exiting = true;

        if (_windows.Count == 0)
        {
            ExitThread();
            return;
        }

        // Cleared after a Cancel, so closing the final window later goes back to the tray under
        // Pro.
        if (!CloseAll())
            _exiting = false;
    }

    /// <summary>Asks every window to go. A Cancel in any of them stops the process there.</summary>
    private bool CloseAll()
    {
        // Recorded while every window is still in the list.
        RecordSession();
        _quitting = true;

        // Copied because each FormClosed removes its window from _windows.
        foreach (var window in _windows.ToList())
        {
            window.Close();
            // A cancelled close leaves the form shown and undisposed.
            if (!window.IsDisposed && window.Visible)
            {
                // The window that refused keeps its document, and the quit stops here.
                _quitting = false;
                return false;
            }
        }

        return true;
    }

    /// <summary>The paths of the open documents that aren't read-only.</summary>
    public IReadOnlyList<string> OpenDocuments =>
        _windows.Where(w => !w.IsReadOnly).Select(w => w.DocumentPath).OfType<string>().ToList();

    /// <summary>Closes everything so an update can replace the app; false if any document cancels.</summary>
    public bool CloseAllForUpdate()
    {
        // Set before closing so the last FormClosed neither exits nor shows the tray.
        _holdOpen = true;
        if (CloseAll()) return true;

        _holdOpen = false;
        return false;
    }

    /// <summary>
    /// After an update download, whether it ended in a restart or not.
    /// </summary>
    public void FinishUpdate(bool installing, IReadOnlyList<string> documents)
    {
        _holdOpen = false;

        if (installing)
        {
            // Makes LastWindowClosed end the process even under Pro, so the installer can replace
            // the app.
            _exiting = true;
        }
        else
        {
            // A successful CloseAll leaves _quitting set; cleared so later closes record the
            // session again.
            _quitting = false;

            foreach (var path in documents.Where(File.Exists))
                OpenWindow(path);
        }

        // No windows: an install exits; otherwise Pro returns to the tray and Reader exits.
        if (_windows.Count == 0)
            LastWindowClosed();
    }

    public Task CheckForUpdatesAsync(Form owner) => _updater.CheckAsync(owner);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updater.Dispose();
            _trialTimer.Dispose();
            _tray?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Records what was open so a plain relaunch can restore it.
    /// </summary>
    private void RecordSession()
    {
        // With no windows, the last session is kept rather than replaced by an empty list.
        if (_windows.Count > 0)
            AppSettings.SetSessionFiles(OpenDocuments);
    }
}

/// <summary>
/// The Pro pitch and the licensing notices, shown when a free copy reaches
/// for something Pro adds or when the trial or licence changes.
/// </summary>
internal static class UpgradePrompt
{
    /// <summary>
    /// Offers the trial when it can still start, a licence key when purchasing
    /// is open, and a link to learn more.
    /// </summary>
    public static void Show(IWin32Window? owner)
    {
        var trialCommand = new TaskDialogButton("Start 14-Day Free Trial", allowCloseDialog: true, enabled: true);
        var keyCommand = new TaskDialogButton("Enter License Key…", allowCloseDialog: true, enabled: true);
        // Doesn't close the dialog, so the offer stays up after the page opens.
        var learnMore = new TaskDialogButton("Learn More", allowCloseDialog: false, enabled: true);
        learnMore.Click += (_, _) => OpenLearnMore();
        var notNow = new TaskDialogButton("Not Now", allowCloseDialog: true, enabled: true);

        var page = new TaskDialogPage
        {
            Caption = "Markdown Pro",
            Heading = "Markdown Pro",
            Text = "Write and share documents, not just read them. Markdown Pro adds:\n\n" +
                   "•  Collaborate with AI agents like Claude Code and Codex — see who wrote what\n" +
                   "•  Edit and Split views, with the formatting toolbar and Format menu\n" +
                   "•  New documents and templates\n" +
                   "•  Tables, images, and Find and Replace in the editor\n" +
                   "•  Branded PDF, HTML and Word export\n" +
                   "•  Email as formatted text or as a PDF\n" +
                   "•  A built-in terminal in the document's folder, to run your AI agent\n\n" +
                   "$29 one-time · Mac, Windows and Linux · up to 5 devices",
            Icon = TaskDialogIcon.Information,
            DefaultButton = keyCommand,
            AllowCancel = true,
        };

        if (Edition.CanStartTrial)
        {
            page.Buttons.Add(trialCommand);
            page.DefaultButton = trialCommand;
        }

        // The page's default has to be one of its buttons; with neither trial nor purchasing, the
        // key button never gets added.
        if (!LemonSqueezy.PurchasingOpen && !Edition.CanStartTrial)
            page.DefaultButton = learnMore;

        var commands = LemonSqueezy.PurchasingOpen
            ? new[] { keyCommand, learnMore, notNow }
            : new[] { learnMore, notNow };
        foreach (var command in commands)
            page.Buttons.Add(command);

        var chosen = TaskDialog.ShowDialog(owner, page);
        if (chosen == trialCommand) StartTrial(owner);
        else if (chosen == keyCommand) LicenseForm.ShowShared(owner);
    }

    /// <summary>
    /// Starts the trial, reporting a failure to record it.
    /// </summary>
    public static void StartTrial(IWin32Window? owner)
    {
        try
        {
            Edition.StartTrial();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or System.Security.Cryptography.CryptographicException)
        {
            MessageBox.Show(owner, "The trial couldn't be started.\n\n" + ex.Message,
                            "Markdown Pro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Shown once, after the trial runs out.</summary>
    public static void ShowTrialEnded(IWin32Window? owner)
    {
        if (!LemonSqueezy.PurchasingOpen)
        {
            // Buy wording before purchasing is switched on would dead-end a
            // user who had just decided to pay.
            var learnMore = new TaskDialogButton("Learn More", allowCloseDialog: true, enabled: true);
            var page = new TaskDialogPage
            {
                Caption = "Markdown Pro",
                Heading = "Your Markdown Pro trial has ended",
                Text = "Thanks for trying Markdown Pro. Your documents are still here to read, print and export as PDF. Markdown Pro goes on sale soon. An app update will let you buy a license and pick up where you left off.",
                Icon = TaskDialogIcon.Information,
                AllowCancel = true,
            };
            page.Buttons.Add(TaskDialogButton.OK);
            page.Buttons.Add(learnMore);
            page.DefaultButton = TaskDialogButton.OK;
            if (TaskDialog.ShowDialog(owner, page) == learnMore)
                OpenLearnMore();
            return;
        }

        var buy = new TaskDialogButton("Buy Markdown Pro", allowCloseDialog: true, enabled: true);
        var key = new TaskDialogButton("Enter License Key…", allowCloseDialog: true, enabled: true);
        var close = new TaskDialogPage
        {
            Caption = "Markdown Pro",
            Heading = "Your Markdown Pro trial has ended",
            Text = "Your documents are still here to read, print and export as PDF. " +
                   "Buy Markdown Pro to keep editing, exporting and using the terminal.\n\n" +
                   "$29 one-time · Mac, Windows and Linux · up to 5 devices",
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
        };
        close.Buttons.Add(buy);
        close.Buttons.Add(key);
        close.Buttons.Add(TaskDialogButton.OK);
        close.DefaultButton = buy;

        var choice = TaskDialog.ShowDialog(owner, close);
        // Buying goes through the same page as Learn More.
        if (choice == buy) OpenLearnMore();
        else if (choice == key) LicenseForm.ShowShared(owner);
    }

    /// <summary>
    /// Tells the user that the licensing server no longer accepts the saved key,
    /// and offers to enter another.
    /// </summary>
    public static void ShowLicenseRevoked(IWin32Window? owner, string reason)
    {
        var key = new TaskDialogButton("Enter License Key…", allowCloseDialog: true, enabled: true);
        var close = new TaskDialogPage
        {
            Caption = "Markdown Pro",
            Heading = "Markdown Pro is no longer activated on this computer",
            Text = reason + " Your documents stay readable in Markdown Reader.",
            Icon = TaskDialogIcon.Information,
            AllowCancel = true,
        };
        close.Buttons.Add(TaskDialogButton.OK);
        close.Buttons.Add(key);
        close.DefaultButton = TaskDialogButton.OK;

        if (TaskDialog.ShowDialog(owner, close) == key)
            LicenseForm.ShowShared(owner);
    }

    public static void OpenLearnMore()
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://www.elvanor.com/markdown-pro") { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }
}
