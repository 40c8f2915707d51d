using System.Collections.Generic;
using System.IO;

namespace MarkdownReader;

/// <summary>
/// Owns one window per open document and decides when the process may exit: the Pro hold, the file
/// dialog's hold and the session record all go through here.
/// </summary>
internal sealed class App
{
    public static App? Current { get; private set; }

    private readonly Adw.Application _app;
    private readonly List<MainWindow> _windows = new();
    private bool _quitting;
    private bool _held;
    private bool _opened;
    private Updater? _updater;
    private readonly UiTimer _trialTimer;
    /// <summary>
    /// Starts from the state at launch, so the first check counts a change only if the licence
    /// differs from then.
    /// </summary>
    private bool _licensed = Edition.IsLicensed;

    public App()
    {
        Current = this;
        // HandlesOpen routes files from the command line to OnOpen instead of Activate.
        _app = Adw.Application.New("com.eldenor.MarkdownReader", Gio.ApplicationFlags.HandlesOpen);
        _app.OnStartup += (_, _) => Startup();
        _app.OnActivate += (_, _) => Activate();
        _app.OnOpen += (_, args) =>
        {
            foreach (Gio.File f in args.Files)
            {
                string? path = f.GetPath();
                // Files with no local path or no longer on disk are skipped without a message.
                if (path != null && File.Exists(path))
                    OpenWindow(Path.GetFullPath(path));
            }
        };
        _trialTimer = new UiTimer(TimeSpan.FromMinutes(10), CheckTrial, repeat: true);
    }

    /// <summary>
    /// GApplication takes the first element as the program name, so one is put in front of the
    /// user's arguments.
    /// </summary>
    public int Run(string[] args) =>
        _app.RunWithSynchronizationContext(new[] { "markdown-reader" }.Concat(args).ToArray());

    /// <summary>The application to center dialogs on.</summary>
    public Gtk.Application GtkApp => _app;

    private void Startup()
    {
        Xdg.PrepareFolders();
        Theme.Apply();
        AppSettings.Changed += Theme.Apply;
        ResourceScheme.Register();
        _updater = new Updater();
        _trialTimer.Start();
        Edition.Changed += UpdateHold;
        UpdateHold();
    }

    /// <summary>
    /// Holds the process open while the Pro edition is active, so the timer can
    /// keep checking the trial and licence when no window is open, and releases
    /// the hold once it is not.
    /// </summary>
    private void UpdateHold()
    {
        // Hold and Release must stay paired one to one, so nothing is done unless the state
        // actually flips.
        if (Edition.IsPro == _held) return;
        _held = Edition.IsPro;
        if (_held) _app.Hold();
        else _app.Release();
    }

    private async void Activate()
    {
        // Activating while windows are open only raises the most recent one.
        if (_windows.Count > 0)
        {
            _windows[^1].Present();
            return;
        }

        // The session is restored only if no window has been opened yet in this process. After
        // every window has closed, a later activation, possible while the Pro hold keeps the
        // process alive, shows the file dialog instead.
        var restored = AppSettings.ReopenDocuments && !_opened
            ? AppSettings.SessionFiles.Where(File.Exists).ToList()
            : new List<string>();
        if (restored.Count > 0)
        {
            foreach (string file in restored) OpenWindow(file);
            return;
        }

        // With no window open, nothing else keeps the application alive while the file dialog
        // waits, so it is held until the choice is made.
        _app.Hold();
        try
        {
            foreach (string file in await Dialogs.OpenMarkdownFilesAsync())
                OpenWindow(file);
            if (_windows.Count == 0)
                _app.Quit();
        }
        finally
        {
            _app.Release();
        }
    }

    public IReadOnlyList<MainWindow> Windows => _windows;

    /// <summary>Opens a file in its own window. A file already open is shown again rather than doubled.</summary>
    public void OpenWindow(string? path)
    {
        // The user's copies of the bundled documents open as the bundled document,
        // so they stay read-only and never land in the recents list.
        if (path != null && BundledDocument.All.FirstOrDefault(d => AppSettings.SamePath(d.FilePath, path)) is { } bundled)
        {
            OpenBundled(bundled);
            return;
        }

        if (path != null)
        {
            // Bundled windows are skipped here; OpenBundled matches them by document instead.
            MainWindow? open = _windows.Find(w => w.Bundled == null && w.DocumentPath != null &&
                AppSettings.SamePath(w.DocumentPath!, path));
            if (open != null)
            {
                open.Present();
                return;
            }
        }
        // Reached only when a new window is made, so raising an existing one leaves the recents
        // list alone.
        if (path != null) AppSettings.AddRecent(path);
        Track(new MainWindow(this, path));
        RefreshMenus();
    }

    public void OpenUntitled(string text) => Track(new MainWindow(this, null, initialText: text));

    public void OpenGuide(string? anchor = null) => OpenBundled(BundledDocument.UserGuide, anchor);

    /// <summary>Opens the Pro feature tour.</summary>
    public void OpenProTour() => OpenBundled(BundledDocument.ProTour);

    private async void OpenBundled(BundledDocument doc, string? anchor = null)
    {
        MainWindow? existing = _windows.Find(w => w.Bundled == doc);
        if (existing != null)
        {
            existing.Present();
            existing.ShowSection(anchor);
            return;
        }
        string path;
        try
        {
            path = doc.Extract();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            await Dialogs.InfoAsync(ActiveWindow?.Window, $"\"{doc.WindowTitle}\" couldn't be opened.", ex.Message);
            return;
        }
        var window = new MainWindow(this, path, bundled: doc);
        window.ShowSection(anchor);
        Track(window);
    }

    /// <summary>
    /// Copies a bundled document (and its images) into the cache, so it opens as
    /// a plain file. Copies that already match are left alone; the rest are
    /// rewritten read-only so they read as what they are.
    /// </summary>
    private static string Unpack(BundledDocument doc)
    {
        byte[] bytes = ResourceScheme.Bytes(doc.Name + ".md")
            ?? throw new FileNotFoundException($"\"{doc.WindowTitle}\" is missing from this copy of the app.");
        WriteReadOnly(doc.FilePath, bytes);

        if (doc.ImageFolder is { } images)
            foreach (string relative in ResourceScheme.PathsUnder(images))
                WriteReadOnly(Path.Combine(Xdg.CacheFolder, relative), ResourceScheme.Bytes(relative));

        return doc.FilePath;
    }

    private static void WriteReadOnly(string path, byte[] bytes)
    {
        if (File.Exists(path) && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The old copy was made read-only, and writing over it would be refused, so it is removed
        // first.
        if (File.Exists(path)) File.Delete(path);
        File.WriteAllBytes(path, bytes);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
    }

    private void Track(MainWindow window)
    {
        _windows.Add(window);
        _opened = true;
        // WindowClosing runs while the window is still in this list, which is why it checks for
        // more than one.
        window.Closed += () => _windows.Remove(window);
        window.Present();
        // Check once the window is idle, so a trial that has already run out
        // shows its notice over the document.
        GLib.Functions.IdleAdd(200, () => { CheckTrial(); return GLib.Constants.SOURCE_REMOVE; });
    }

    public void RefreshMenus()
    {
        foreach (MainWindow w in _windows) w.RefreshDynamicMenus();
    }

    /// <summary>
    /// Notices the trial ending or the licence changing. Runs every ten minutes
    /// and once for each new window.
    /// </summary>
    private async void CheckTrial()
    {
        // Not awaited, so the trial check below goes ahead without waiting for the licence
        // recheck.
        RecheckLicense();

        bool changed = Edition.RefreshTrial();
        bool licensed = Edition.IsLicensed;
        if (licensed != _licensed)
        {
            _licensed = licensed;
            changed = true;
        }

        // Set before the await so a check that fires while the notice is open cannot show it
        // twice. With no window open, the notice waits for a later check.
        if (Edition.TrialEnded && !AppSettings.TrialEndNoticeShown && _windows.Count > 0)
        {
            AppSettings.TrialEndNoticeShown = true;
            await UpgradePrompt.ShowTrialEndedAsync(ActiveWindow ?? _windows[^1]);
        }

        // Trial and licence changes together raise a single notification.
        if (changed) Edition.NotifyChanged();
    }

    /// <summary>
    /// Asks whether this copy's licence still holds and, when it has been
    /// revoked, tells the user in an open window.
    /// </summary>
    private async void RecheckLicense()
    {
        if (await Edition.RecheckAsync() is not LicenseResult.Invalid invalid) return;
        _licensed = Edition.IsLicensed;
        if (_windows.Count > 0)
            await UpgradePrompt.ShowLicenseRevokedAsync(ActiveWindow ?? _windows[^1], invalid.Reason);
    }

    /// <summary>
    /// Null when no window of this app has focus; callers fall back to the newest window.
    /// </summary>
    public MainWindow? ActiveWindow => _windows.Find(w => w.IsActive);

    /// <summary>
    /// Called as a window closes. The last window to go records the session;
    /// closing one of several leaves the recorded session as it was.
    /// </summary>
    public void WindowClosing()
    {
        // During QuitAll the session was already recorded with every window, and each close would
        // otherwise overwrite it with fewer.
        if (_quitting || _windows.Count > 1) return;
        RecordSession();
    }

    public async void QuitAll()
    {
        // Recorded before any window closes, because each window removes itself from the list as
        // it goes.
        RecordSession();
        _quitting = true;
        foreach (MainWindow w in _windows.ToList())
        {
            if (!await w.CloseAsync())
            {
                // One window refusing to close cancels the quit; windows already closed stay
                // closed.
                _quitting = false;
                return;
            }
        }
        _app.Quit();
    }

    /// <summary>Ends the application once no window is open and Pro does not hold it.</summary>
    public void Quit()
    {
        if (_windows.Count == 0 && !_held) _app.Quit();
    }

    public Task CheckForUpdatesAsync(Gtk.Window? owner) =>
        _updater?.CheckAsync(owner) ?? Task.CompletedTask;

    /// <summary>
    /// The plain documents that would be reopened next time; bundled documents
    /// are left out.
    /// </summary>
    private void RecordSession()
    {
        // With no windows the previous session is kept rather than wiped.
        if (_windows.Count > 0)
            AppSettings.SetSessionFiles(_windows.Where(w => w.Bundled == null).Select(w => w.DocumentPath).OfType<string>());
    }
}
