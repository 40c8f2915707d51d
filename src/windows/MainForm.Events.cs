/*
 * Handles the main form's events, finds text in the editor, loads embedded resources and defines
 * small helper types. Each edit clears the cached outline, updates the title and restarts the
 * render timer. The timer's tick stops it and runs a live render, so a render happens only after
 * typing pauses. Showing the form lays out the sidebar and starts file watching before the WebView
 * is initialized.
 */
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace MarkdownReader;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// A negative step selects the last match before the caret, zero the first match at or after
    /// it, and a positive step the first match after it, wrapping at either end. Example: with
    /// matches at 5 and 20, the caret at 20 and step 1, nothing lies past 20, so i wraps to 0, 5 is
    /// selected and the count reads 1 of 2.
    /// </summary>
    void FindInEditor(string q, int step)
    {
        var hits = EditorMatches(q);
        // With no match the count reads 0 of 0 and the selection is left unchanged.
        if (hits.Count == 0) { SetFindCount(0, 0); return; }
        var caret = _editor.SelectionStart;
        var i = step < 0 ? hits.FindLastIndex(m => m < caret)
            : step == 0 ? hits.FindIndex(m => m >= caret) : hits.FindIndex(m => m > caret);
        if (i < 0) i = step < 0 ? hits.Count - 1 : 0;
        _editor.Select(hits[i], q.Length);
        _editor.ScrollCaret();
        SetFindCount(i + 1, hits.Count);
    }

    static readonly TimeSpan AgentRunWindow = TimeSpan.FromMinutes(2);
    static readonly uint BlankHash = Authorship.Hash("");
    /// <summary>
    /// Keys use forward slashes, so a lookup works whichever separator the resource name was stored
    /// with.
    /// </summary>
    static readonly Dictionary<string, string> ResourceNames = Assembly.GetExecutingAssembly().GetManifestResourceNames()
        .Where(n => !n.StartsWith("native/", StringComparison.Ordinal))
        .ToDictionary(n => n.Replace('\\', '/'), n => n, StringComparer.Ordinal);
    static readonly Dictionary<string, byte[]> ResourceCache = new();
    static readonly TimeSpan ContentImagesTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Static initializers run in textual order, so ResourceNames and ResourceCache are built
    /// before these reads use them.
    /// </summary>
    static readonly string MarkedJs = ReadResource("marked.min.js");
    static readonly string ReaderJs = ReadResource("reader.js");
    static readonly string Css = ReadResource("styles.css");
    /// <summary>
    /// Groups: 1 is the "![alt](" opener, 2 the target without angle brackets (inside them it may
    /// hold spaces), 3 an optional quoted title, 4 the closing parenthesis.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex ImageRef = new(
        @"(!\[[^\]]*\]\()\s*<?((?<=<)[^>\n]+|[^)\s>]+)>?(\s+""[^""]*"")?\s*(\))",
        System.Text.RegularExpressions.RegexOptions.Compiled);
    static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".svg", ".webp", ".bmp" };
    static readonly System.Text.RegularExpressions.Regex LinkTarget = new(@"\]\([^)]*\)");

    void OnEditorLayoutChanged(object? sender, EventArgs e)
    {
        UpdateEditorPadding();
    }

    void OnEditorTextChanged(object? sender, EventArgs e)
    {
        _outlineLines = null;
        UpdateTitle();
        // Restarting the timer delays rendering until edits stop for one interval.
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    async void OnRenderTimerTick(object? sender, EventArgs e)
    {
        // The timer is stopped first, so a burst of edits gives a single render.
        _renderTimer.Stop();
        await LiveRenderAsync();
    }

    async void OnFormShown(object? sender, EventArgs e)
    {
        LayoutSidebar();
        if (_path == null) SetMode(ViewMode.Edit);
        WatchFile();
        UpdateSidebarFolder();
        await InitWebViewAsync();
    }

    void OnFormClosedDispose(object? sender, FormClosedEventArgs e)
    {
        _renderTimer.Dispose();
        _findAnimation.Dispose();
        _infoAnimation.Dispose();
        DisposeDocumentWatching();
        DisposeSidebar();
        if (_tempFile != null)
        {
            // A failed delete is ignored so that closing still completes.
            try { File.Delete(_tempFile); } catch { }
        }
    }

    void OnFormClosedUnsubscribe(object? sender, FormClosedEventArgs e)
    {
        AppSettings.Changed -= OnSettingsChanged;
        Edition.Changed -= OnEditionChanged;
        CancelPendingContent();
    }

    internal static bool IsMarkdownCandidate(string name)
    {
        // A name with no extension counts as a candidate, and null returns false.
        return name != null && (Path.GetExtension(name).Length == 0 || IsMarkdownFile(name));
    }

    sealed record OutlineItem(string Id, int Level, string Text)
    {
        public override string ToString() => Text;
    }

    sealed record SearchHit(string Path, int Line, string Snippet)
    {
        public override string ToString() => Snippet;
    }

    sealed record FileNode(string Path, bool IsFile);

    sealed class TreeOrder : System.Collections.IComparer
    {
        public int Compare(object? x, object? y)
        {
            if (x is not TreeNode a || y is not TreeNode b) return 0;
            // Folders first, then files.
            var fileA = a.Tag is FileNode n && n.IsFile;
            var fileB = b.Tag is FileNode m && m.IsFile;
            // Two entries of the same kind sort by text, ignoring case in the current culture;
            // otherwise the folder sorts first.
            return fileA == fileB ? string.Compare(a.Text, b.Text, StringComparison.CurrentCultureIgnoreCase)
                : fileA ? 1 : -1;
        }
    }
}
