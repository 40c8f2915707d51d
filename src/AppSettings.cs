using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace MarkdownReader;

/// <summary>
/// Declarative settings — view preferences, window state, recent files. Stored as
/// JSON in AppData (%APPDATA%\Markdown Reader, or ~/.config on macOS/Linux) and
/// shared by every window: changes raise Changed so open windows re-apply. Misc
/// JSON-backed state lives alongside it in a nested Data class.
/// </summary>
internal static class AppSettings
{
    // Every window re-applies its view when a setting changes in any window.
    public static event Action? Changed;

    public const double BaseScale = 0.8;

    public const string DefaultAccent = "#1F4E79";

    public static string Theme
    {
        get => _data.Theme;
        set { _data.Theme = value; Save(); }
    }

    // The zoom level a window opens at (1.0 = 100%).
    public static double DefaultZoom
    {
        get => _data.DefaultZoom;
        set { _data.DefaultZoom = value; Save(); }
    }

    /// <summary>
    /// Property names are the JSON keys, so renaming one silently drops that value from existing
    /// files. Keys missing from a file keep these initial values.
    /// </summary>
    private sealed class Data
    {
        public string Theme { get; set; } = "auto";
        public double DefaultZoom { get; set; } = 1.0;

        // Zoom-scale migration: bumped to 2 once DefaultZoom matches the unified
        // display-zoom scale, so older settings are converted by BaseScale exactly once.
        public int ZoomScaleVersion { get; set; }

        // Page style
        public string BodyFont { get; set; } = "";
        public string MonoFont { get; set; } = "";
        public int FontSize { get; set; } = 16;
        public int ContentWidth { get; set; } = 860;
        public double LineHeight { get; set; } = 1.6;
        public bool KeepLineBreaks { get; set; } = true;
        public bool ShowLineNumbers { get; set; } = false;

        // Presentation style id — a built-in or a user document style
        public string Style { get; set; } = "default";

        // Window state — remembered between restarts
        public int WindowWidth { get; set; } = 860;
        public int WindowHeight { get; set; } = 720;
        public int LastEditMode { get; set; } = 1;

        // Documents — recent files, plus whether the session's open files reopen at launch
        public bool ReopenDocuments { get; set; } = true;
        public List<string> RecentFiles { get; set; } = new();
        public List<string> SessionFiles { get; set; } = new();

        // Per-file memory (zoom + scroll fraction), latest files first.
        public List<FileMemory> FileStates { get; set; } = new();

        // Checking for updates
        public bool AutoCheckUpdates { get; set; } = true;
        public DateTimeOffset? LastUpdateCheck { get; set; }
        public string SkippedUpdateVersion { get; set; } = "";

        // Display — authorship shading, and the status bar's visibility
        public bool TrackAuthorship { get; set; } = true;
        public bool ShowAuthorship { get; set; } = false;
        public bool ShowStatusBar { get; set; } = true;

        // Sidebar — document outline / recent files; width and visibility persist
        public bool SidebarVisible { get; set; }
        public int SidebarWidth { get; set; } = 240;
        public int SidebarTab { get; set; }

        // Integrated terminal — agent pane size and startup command
        public double TerminalFraction { get; set; } = 0.35;
        public string TerminalAgent { get; set; } = "";

        // Licensing — the one-time end-of-trial notice
        public bool TrialEndNoticeShown { get; set; }

        // Branding applied to DOCX/PDF exports (empty strings mean unset)
        public BrandData Brand { get; set; } = new();
    }

    private sealed class FileMemory
    {
        public string Path { get; set; } = "";
        public double Zoom { get; set; } = 1.0;
        public double Scroll { get; set; }
    }

    private sealed class BrandData
    {
        public string Organization { get; set; } = "";
        public string Logo { get; set; } = "";
        public string Accent { get; set; } = DefaultAccent;
        public string Contact { get; set; } = "";
        public string Footer { get; set; } = "";
        public bool CoverPage { get; set; } = true;
        public bool Header { get; set; } = true;
        public bool PageNumbers { get; set; } = true;
    }

    public static int FontSize
    {
        get => _data.FontSize;
        set { _data.FontSize = value; Save(); }
    }

    public static string BodyFont
    {
        get => _data.BodyFont;
        set { _data.BodyFont = value; Save(); }
    }

    public static string MonoFont
    {
        get => _data.MonoFont;
        set { _data.MonoFont = value; Save(); }
    }

    public static int ContentWidth
    {
        get => _data.ContentWidth;
        set { _data.ContentWidth = value; Save(); }
    }

    public static double LineHeight
    {
        get => _data.LineHeight;
        set { _data.LineHeight = value; Save(); }
    }

    public static bool KeepLineBreaks
    {
        get => _data.KeepLineBreaks;
        set { _data.KeepLineBreaks = value; Save(); }
    }

    public static bool ShowLineNumbers
    {
        get => _data.ShowLineNumbers;
        set { _data.ShowLineNumbers = value; Save(); }
    }

    public static string Style
    {
        get => _data.Style;
        set { _data.Style = value; Save(); }
    }

    // Whether the session's open documents reopen when the app starts fresh.
    public static bool ReopenDocuments
    {
        get => _data.ReopenDocuments;
        set { _data.ReopenDocuments = value; Save(); }
    }

    // Whether the program checks for updates on launch.
    public static bool AutoCheckUpdates
    {
        get => _data.AutoCheckUpdates;
        set { _data.AutoCheckUpdates = value; Save(); }
    }

    public static bool TrackAuthorship
    {
        get => _data.TrackAuthorship;
        set { _data.TrackAuthorship = value; Save(); }
    }

    public static bool ShowAuthorship
    {
        get => _data.ShowAuthorship;
        set { _data.ShowAuthorship = value; Save(); }
    }

    public static bool ShowStatusBar
    {
        get => _data.ShowStatusBar;
        set { _data.ShowStatusBar = value; Save(); }
    }

    // Last check time and a version the user skipped — internal checker state.
    public static DateTimeOffset? LastUpdateCheck
    {
        get => _data.LastUpdateCheck;
        // Bookkeeping saves with SaveQuiet, so windows aren't told to re-apply their view.
        set { _data.LastUpdateCheck = value; SaveQuiet(); }
    }

    public static string SkippedUpdateVersion
    {
        get => _data.SkippedUpdateVersion;
        set { _data.SkippedUpdateVersion = value; SaveQuiet(); }
    }

    // Window state
    public static int LastEditMode
    {
        get => _data.LastEditMode;
        set { _data.LastEditMode = value; SaveQuiet(); }
    }

    public static int WindowWidth
    {
        get => _data.WindowWidth;
        set { _data.WindowWidth = value; SaveQuiet(); }
    }

    public static int WindowHeight
    {
        get => _data.WindowHeight;
        set { _data.WindowHeight = value; SaveQuiet(); }
    }

    // Sidebar — last state
    public static bool SidebarVisible
    {
        get => _data.SidebarVisible;
        set { _data.SidebarVisible = value; SaveQuiet(); }
    }

    public static int SidebarWidth
    {
        get => _data.SidebarWidth;
        set { _data.SidebarWidth = value; SaveQuiet(); }
    }

    public static int SidebarTab
    {
        get => _data.SidebarTab;
        set { _data.SidebarTab = value; SaveQuiet(); }
    }

    public static double TerminalFraction
    {
        get => _data.TerminalFraction;
        set { _data.TerminalFraction = value; SaveQuiet(); }
    }

    public static string TerminalAgent
    {
        get => _data.TerminalAgent;
        set { _data.TerminalAgent = value; SaveQuiet(); }
    }

    // Licensing — internal bookkeeping
    public static bool TrialEndNoticeShown
    {
        get => _data.TrialEndNoticeShown;
        set { _data.TrialEndNoticeShown = value; SaveQuiet(); }
    }

    // Branding — applies to exports; editing it takes effect at the next export
    public static string BrandOrganization
    {
        get => _data.Brand.Organization;
        set { _data.Brand.Organization = value; SaveQuiet(); }
    }

    public static string BrandContact
    {
        get => _data.Brand.Contact;
        set { _data.Brand.Contact = value; SaveQuiet(); }
    }

    public static string BrandFooter
    {
        get => _data.Brand.Footer;
        set { _data.Brand.Footer = value; SaveQuiet(); }
    }

    public static string BrandAccent
    {
        get => _data.Brand.Accent;
        set { _data.Brand.Accent = value; SaveQuiet(); }
    }

    public static bool BrandCoverPage
    {
        get => _data.Brand.CoverPage;
        set { _data.Brand.CoverPage = value; SaveQuiet(); }
    }

    public static bool BrandHeader
    {
        get => _data.Brand.Header;
        set { _data.Brand.Header = value; SaveQuiet(); }
    }

    public static bool BrandPageNumbers
    {
        get => _data.Brand.PageNumbers;
        set { _data.Brand.PageNumbers = value; SaveQuiet(); }
    }

    /// <summary>
    /// The folder is "Markdown Reader" on Windows and "markdown-reader" elsewhere, under the
    /// platform's ApplicationData folder.
    /// </summary>
    public static string AppDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        OperatingSystem.IsWindows() ? "Markdown Reader" : "markdown-reader");

    public static string? BrandLogoPath
    {
        get
        {
            string name = _data.Brand.Logo;
            // Stored as a bare file name inside AppData; reject anything that isn't one.
            if (string.IsNullOrEmpty(name) || name != Path.GetFileName(name))
                return null;
            string full = Path.Combine(AppDataFolder, name);
            return File.Exists(full) ? full : null;
        }
    }

    // Import copies the image into AppData and remembers its name, a stable
    // per-app location.
    public static void SetBrandLogo(string file)
    {
        Directory.CreateDirectory(AppDataFolder);
        // The millisecond timestamp gives each import a new name, for example "Logo-<ms>.png", and
        // the extension is lower-cased.
        string name = $"Logo-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}" +
                      Path.GetExtension(file).ToLowerInvariant();
        File.Copy(file, Path.Combine(AppDataFolder, name), true);
        // The old logo is removed only after the copy succeeds, so a failed copy keeps the current
        // logo. When the names match, deleting would remove the file just written.
        if (name != _data.Brand.Logo)
            RemoveBrandLogo(); // drop the previous import so the folder doesn't accrete
        // RemoveBrandLogo has just cleared the name and saved. This restores it to the new file.
        _data.Brand.Logo = name;
        SaveQuiet();
    }

    public static void RemoveBrandLogo()
    {
        // The path is resolved before the name is cleared. A failed delete still forgets the logo.
        string? current = BrandLogoPath;
        if (current != null)
            try { File.Delete(current); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _data.Brand.Logo = "";
        SaveQuiet();
    }

    /// <summary>
    /// A logo counts only if its file still exists. The accent and the page toggles alone never
    /// count.
    /// </summary>
    public static bool BrandConfigured =>
        BrandOrganization.Length > 0 || BrandContact.Length > 0 ||
        BrandFooter.Length > 0 || BrandLogoPath != null;

    // Recent files — most recent first, de-duplicated, capped

    private const int MaxRecent = 10;
    private const int MaxFileStates = 300;

    /// <summary>
    /// This exposes the live list, so it changes under a caller as AddRecent or RemoveRecent run.
    /// </summary>
    public static IReadOnlyList<string> RecentFiles => _data.RecentFiles;

    public static void AddRecent(string path)
    {
        // Duplicates compare with SamePath, so on Windows a path differing only in case replaces
        // the older entry.
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        _data.RecentFiles.Insert(0, path);
        // With 10 entries, adding a new path makes 11, and the oldest one at the end is dropped.
        if (_data.RecentFiles.Count > MaxRecent)
            _data.RecentFiles.RemoveRange(MaxRecent, _data.RecentFiles.Count - MaxRecent);
        SaveQuiet();
    }

    public static void RemoveRecent(string path)
    {
        _data.RecentFiles.RemoveAll(p => SamePath(p, path));
        SaveQuiet();
    }

    public static void ClearRecent()
    {
        _data.RecentFiles.Clear();
        SaveQuiet();
    }

    // The files to reopen at launch — the session's open documents, tab order.
    public static IReadOnlyList<string> SessionFiles => _data.SessionFiles;

    public static void SetSessionFiles(IEnumerable<string> paths)
    {
        // The sequence is copied at once, so later changes to the caller's collection aren't
        // saved.
        _data.SessionFiles = paths.ToList();
        SaveQuiet();
    }

    // Per-file memory: zoom and scroll position keyed by path, so reopening a
    // file returns to where you were reading it. Latest files first, capped.

    public static (double Zoom, double Scroll)? FileState(string path)
    {
        // Returns null when the path has never been stored or has aged out of the list.
        FileMemory? memory = _data.FileStates.Find(f => SamePath(f.Path, path));
        return memory is null ? null : (memory.Zoom, memory.Scroll);
    }

    public static void SetFileState(string path, double zoom, double scroll)
    {
        // Re-setting a path moves it to the front rather than adding a second entry.
        _data.FileStates.RemoveAll(f => SamePath(f.Path, path));
        _data.FileStates.Insert(0, new FileMemory { Path = path, Zoom = zoom, Scroll = scroll });
        // Entries are kept most recent first, so past 300 the least recently touched files lose
        // their zoom and scroll.
        if (_data.FileStates.Count > MaxFileStates)
            _data.FileStates.RemoveRange(MaxFileStates, _data.FileStates.Count - MaxFileStates);
        SaveQuiet();
    }

    /// <summary>
    /// Paths compare case-insensitively on Windows and exactly elsewhere. No normalisation is done,
    /// so differing separators or relative forms count as different paths.
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(a, b, OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static void RestoreDefaults()
    {
        // Keep the window size and session files: those aren't appearance preferences.
        Data old = _data;
        // Only appearance and behaviour preferences return to their defaults. ZoomScaleVersion is
        // set to 2 so the next Load doesn't divide the default zoom again.
        _data = new Data
        {
            WindowWidth = old.WindowWidth,
            WindowHeight = old.WindowHeight,
            LastEditMode = old.LastEditMode,
            ZoomScaleVersion = 2,
            ShowAuthorship = old.ShowAuthorship,
            ShowStatusBar = old.ShowStatusBar,
            SidebarVisible = old.SidebarVisible,
            SidebarWidth = old.SidebarWidth,
            SidebarTab = old.SidebarTab,
            TerminalFraction = old.TerminalFraction,
            TerminalAgent = old.TerminalAgent,
            TrialEndNoticeShown = old.TrialEndNoticeShown,
            RecentFiles = old.RecentFiles,
            SessionFiles = old.SessionFiles,
            FileStates = old.FileStates,
            Brand = old.Brand,
            LastUpdateCheck = old.LastUpdateCheck,
            SkippedUpdateVersion = old.SkippedUpdateVersion,
        };
        // This is a full Save, so every open window re-applies the restored preferences.
        Save();
    }

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// Runs on the first use of AppSettings. Every getter reads from this one instance, and every
    /// setter writes the whole file.
    /// </summary>
    private static Data _data = Load();

    private static Data Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                Data data = JsonSerializer.Deserialize<Data>(File.ReadAllText(SettingsPath)) ?? new Data();
                // A key written as JSON null overrides the property initializers, unlike a missing
                // key. These restore the non-null defaults the rest of the class relies on.
                data.RecentFiles ??= new();
                data.SessionFiles ??= new();
                data.FileStates ??= new();
                data.Style ??= "default";
                data.SkippedUpdateVersion ??= "";
                data.TerminalAgent ??= "";
                data.Brand ??= new();
                data.Brand.Organization ??= "";
                data.Brand.Logo ??= "";
                data.Brand.Contact ??= "";
                data.Brand.Footer ??= "";
                data.Brand.Accent ??= DefaultAccent;
                // One-time migration: earlier settings stored zoom on the raw scale.
                // Keep the physical reading size by converting old values once;
                // rewriting the file pins the version.
                if (data.ZoomScaleVersion < 2)
                {
                    // Converts to the unified scale and rounds to the nearest 0.05. For example,
                    // 0.8 / 0.8 gives 1.0, 1.0 / 0.8 gives 1.25, and 0.9 / 0.8 gives 1.125, which
                    // becomes 22.5 steps and rounds to even, 22, so 1.1.
                    data.DefaultZoom = Math.Round(data.DefaultZoom / BaseScale * 20) / 20;
                    data.ZoomScaleVersion = 2;
                    // SaveQuiet serializes the static field, not this local, and during the first
                    // Load that field is still null. Without this assignment the file would be
                    // rewritten as a JSON null and every setting would reset on the next launch.
                    _data = data;
                    SaveQuiet();
                }
                return data;
            }
        }
        catch { /* corrupt file → defaults */ }
        // Fresh defaults are already on the unified scale, so they must not pass through the
        // migration. A corrupt file is left on disk until the next save replaces it.
        return new Data { ZoomScaleVersion = 2 };
    }

    // Internal state (window size, recent files) saves quietly; only user-facing
    // preferences notify the other windows.

    private static void SaveQuiet()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Each call rewrites the entire file from memory. There is no merging with what
            // another process may have written.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* settings are best-effort */ }
    }

    /// <summary>Writes the settings now, as when a window closes; nothing is told.</summary>
    public static void Flush() => SaveQuiet();

    private static void Save()
    {
        SaveQuiet();
        // Raised after the write is attempted, even when the write failed, so windows still
        // re-apply the in-memory value.
        Changed?.Invoke();
    }
}
