/*
 * Finds Markdown files under a notes folder with a bounded depth-first walk in sorted order,
 * searches them line by line for a case-insensitive substring, and maps rendered outline headings
 * back to source lines. MarkdownFiles is lazy, so its walk runs only as Search or another caller
 * consumes it, and cancellation is checked once per folder and once per file. A second class finds
 * a sans-serif TrueType font for PDF export by asking fc-match first and then scanning the common
 * font folders.
 */
using System.Diagnostics;

namespace MarkdownReader;

/// <summary>
/// Walks a notes folder for Markdown files and searches them, with limits on how many
/// folders are visited, how deep the walk goes, and how many hits are collected.
/// </summary>
static class FolderScan
{
    public const int MaxFiles = 5_000;
    public const int MaxDirs = 5_000;
    public const int MaxDepth = 12;
    public const int MaxHits = 500;
    /// <summary>
    /// Matches a link target such as "](x.md)", so HeadingKey keeps the link text but not the
    /// target: "[Intro](x.md)" becomes "]" plus text, which reduces to "intro".
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex LinkTarget = new(@"\]\([^)]*\)");

    public static bool IsMarkdownFile(string path) =>
        Program.MarkdownExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    /// <summary>
    /// Each folder counts toward MaxDirs whether or not it could be read, so the cap bounds the
    /// number of attempts. A folder at MaxDepth still yields its files, but its subfolders are not
    /// listed.
    /// </summary>
    public static IEnumerable<string> MarkdownFiles(string root, CancellationToken ct)
    {
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.ReparsePoint
        };
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));
        var dirs = 0;
        while (pending.Count > 0 && dirs < MaxDirs)
        {
            ct.ThrowIfCancellationRequested();
            var (current, depth) = pending.Pop();
            string[] files, subdirs;
            try
            {
                files = Directory.GetFiles(current, "*", options);
                subdirs = depth < MaxDepth ? Directory.GetDirectories(current, "*", options) : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Counting the failed folder keeps MaxDirs a hard bound even when many folders
                // cannot be read.
                dirs++;
                continue;
            }
            Array.Sort(files, StringComparer.CurrentCultureIgnoreCase);
            Array.Sort(subdirs, StringComparer.CurrentCultureIgnoreCase);
            foreach (var file in files)
            {
                if (IsMarkdownFile(file) && !Path.GetFileName(file).StartsWith('.'))
                    yield return file;
            }
            for (var i = subdirs.Length - 1; i >= 0; i--) // push reversed → visited in sorted order
            {
                var subdir = Path.GetFileName(subdirs[i]);
                // Dot-prefixed folders and node_modules are never pushed, so nothing beneath them
                // is visited; files whose names start with a dot are skipped in the loop above.
                if (!subdir.StartsWith('.') && subdir != "node_modules")
                    pending.Push((subdirs[i], depth + 1));
            }
            dirs++;
        }
    }

    /// <summary>
    /// Returns as soon as MaxHits hits are collected. Files larger than 10 MB, and files that throw
    /// an I/O or access error, are skipped silently, so a hit from a file may be kept even if
    /// reading fails later in that file.
    /// </summary>
    public static List<SearchHit> Search(IEnumerable<string> files, string query, CancellationToken ct)
    {
        const long maxBytes = 10_000_000;
        var hits = new List<SearchHit>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (new FileInfo(file).Length > maxBytes) continue;
                var lineNo = 0;
                foreach (var line in File.ReadLines(file))
                {
                    var at = line.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    if (at >= 0)
                    {
                        hits.Add(new SearchHit(file, lineNo, Snippet(line, at)));
                        if (hits.Count >= MaxHits) return hits;
                    }
                    // lineNo is incremented after the check, so hit line numbers are zero-based.
                    lineNo++;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return hits;
    }

    /// <summary>
    /// Keeps a 120-character window that starts 40 characters before the match. Example: a
    /// 200-character line with at = 150 gives start = clamp(110, 0, 80) = 80, so the result gets a
    /// leading ellipsis, and because 80 + 120 = 200, there is no trailing one.
    /// </summary>
    public static string Snippet(string line, int at)
    {
        var clean = line.Replace('\t', ' ');
        if (clean.Length <= 120) return clean.Trim();
        var start = Math.Clamp(at - 40, 0, clean.Length - 120);
        return (start > 0 ? "…" : "") + clean.Substring(start, 120).Trim() + (start + 120 < clean.Length ? "…" : "");
    }

    /// <remarks>Case-sensitive: a mixed-case sibling like "/tmp/NOTES/x.md" does not pass
    /// for "/tmp/notes".</remarks>
    public static bool IsInside(string path, string folder)
    {
        // Appending a separator stops "/tmp/notes" from matching "/tmp/notes2/x.md". Only the
        // folder is normalized, so path is compared exactly as it is passed in.
        var folderPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return path.StartsWith(folderPath, StringComparison.Ordinal);
    }

    // ── outline → source line mapping ──
    // Each outline entry maps to the nth occurrence of its normalized heading text in the source.

    public static string HeadingKey(string text) =>
        new(LinkTarget.Replace(text, "]").Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public static int[] OutlineSourceLines(IReadOnlyList<string> outline, IReadOnlyList<(int Line, string Text)> source)
    {
        // GroupBy keeps source order within each group, so occurrences[n] is the nth matching
        // heading.
        var lines = source.GroupBy(h => HeadingKey(h.Text)).ToDictionary(g => g.Key, g => g.Select(h => h.Line).ToList());
        var next = new Dictionary<string, int>();
        var result = new int[outline.Count];
        for (var i = 0; i < outline.Count; i++)
        {
            var key = HeadingKey(outline[i]);
            var nth = next.GetValueOrDefault(key);
            next[key] = nth + 1;
            result[i] = lines.TryGetValue(key, out var occurrences) && nth < occurrences.Count
                ? occurrences[nth]
                // Fallback: positional when both lists have the same length, otherwise no line.
                : source.Count == outline.Count ? source[i].Line : -1;
        }
        return result;
    }
}

/// <summary>
/// Font discovery for the PDF exporter: asks fontconfig first, then falls back to
/// looking for known file names in the usual font folders.
/// </summary>
static class FontFiles
{
    static readonly string[] Folders =
        ["/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(Xdg.Home, ".local/share/fonts"), Path.Combine(Xdg.Home, ".fonts")];
    public static readonly string[] Regular =
        ["DejaVuSans.ttf", "NotoSans-Regular.ttf", "LiberationSans-Regular.ttf", "FreeSans.ttf"];
    public static readonly string[] Bold =
        ["DejaVuSans-Bold.ttf", "NotoSans-Bold.ttf", "LiberationSans-Bold.ttf", "FreeSansBold.ttf"];

    /// <summary>
    /// Each lookup starts fc-match, so callers pay for a process launch every time.
    /// </summary>
    public static string? Find(bool bold) =>
        FcMatch(bold ? "sans-serif:bold" : "sans-serif:regular") ?? Search(bold ? Bold : Regular, Folders);

    static string? FcMatch(string pattern)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("fc-match")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                ArgumentList = { "--format=%{file}", pattern }
            });
            if (process is null) return null;
            // ReadToEnd waits until fc-match closes its output, so the 5-second limit only applies
            // after that.
            var output = process.StandardOutput.ReadToEnd().Trim();
            if (!process.WaitForExit(5000))
                return null;
            // IsUsable also rejects a non-.ttf match, such as an .otf font, and the caller then
            // falls back to the folder scan.
            return process.ExitCode == 0 && IsUsable(output) ? output : null;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return null; // no fc-match binary on PATH, or it went away
        }
    }

    public static bool IsUsable(string path) =>
        Path.GetExtension(path).Equals(".ttf", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    public static string? Search(IReadOnlyList<string> names, IEnumerable<string> folders)
    {
        // The dictionary is keyed by file name, and TryAdd keeps the first path found, so earlier
        // folders take precedence for the same name.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders.Where(Directory.Exists))
        {
            try
            {
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 6 };
                foreach (var file in Directory.EnumerateFiles(folder, "*.*", options))
                {
                    var fileName = Path.GetFileName(file);
                    if (names.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                        found.TryAdd(fileName, file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        // The order of names sets priority, not the order of folders: if NotoSans is in
        // /usr/share/fonts and DejaVuSans is in ~/.fonts, DejaVuSans is returned.
        foreach (var name in names)
            if (found.TryGetValue(name, out var match)) return match;
        return null;
    }
}
