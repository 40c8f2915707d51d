using System.Text;
using System.Text.RegularExpressions;

namespace MarkdownReader;

/// <summary>The shell the terminal runs, and the command line that starts it.</summary>
internal sealed record Shell(string Path, ShellKind Kind, string CommandLine);

/// <summary>Where an agent command was found, and whether it was on the shell's own PATH.</summary>
internal sealed record AgentLocation(string Path, bool OnPath = false);

/// <summary>Where Claude Code was found, and whether it was on the shell's own PATH.</summary>
internal sealed record ClaudeLocation(string Path, bool OnShellPath);

/// <summary>
/// Decides what the integrated terminal runs, where a command-line agent is, and how the
/// terminal talks about both.
/// </summary>
/// <remarks>
/// Kept free of WinForms, with the filesystem passed in as a function, so it can be run
/// against a fake filesystem.
/// </remarks>
internal static class TerminalShell
{
    /// <summary>
    /// Where Claude Code's documentation sends people who don't have it.
    /// </summary>
    public const string ClaudeDocsUrl = "https://docs.claude.com/en/docs/claude-code";

    /// <summary>
    /// Splits a PATH-style list, dropping blanks and duplicates.
    /// </summary>
    /// <remarks>
    /// Takes a string rather than reading the environment, so quotes and a trailing ';'
    /// can be tested directly.
    /// </remarks>
    public static List<string> SplitPath(string? path)
    {
        // Order matters because Find searches these folders front to back. The first occurrence of
        // each folder is the one kept.
        var dirs = new List<string>();
        foreach (var raw in (path ?? "").Split(';'))
        {
            // Spaces, then quotes, then spaces again, so an entry like ` " C:\Tools " ` comes out
            // as C:\Tools.
            var dir = raw.Trim().Trim('"').Trim();
            // Duplicates are compared ignoring case. Empty pieces from ";;" or a trailing ';' are
            // dropped, and a null or empty list gives no folders.
            if (dir.Length > 0 && !dirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
                dirs.Add(dir);
        }
        return dirs;
    }

    /// <summary>
    /// The extensions a bare command name may resolve to, from PATHEXT.
    /// </summary>
    /// <remarks>
    /// When PATHEXT is absent or holds nothing usable, a default list applies.
    /// </remarks>
    public static List<string> Extensions(string? pathExt)
    {
        // Entries without a leading dot, such as "EXE", are discarded rather than guessed at.
        var exts = SplitPath(pathExt).Where(e => e.StartsWith('.')).ToList();
        return exts.Count > 0 ? exts : new() { ".COM", ".EXE", ".BAT", ".CMD" };
    }

    /// <summary>
    /// The first existing file named <paramref name="name"/> in any of
    /// <paramref name="dirs"/> — in order — or <c>null</c>.
    /// </summary>
    /// <remarks>
    /// Directory order first and extension second: each folder is checked for every
    /// extension before moving to the next folder.
    /// </remarks>
    public static string? Find(string name, IEnumerable<string> dirs, IEnumerable<string> extensions,
                               Func<string, bool> fileExists)
    {
        // Materialised once, since it is walked again for every folder.
        var extList = extensions.ToList();

        foreach (var dir in dirs)
        {
            foreach (var extension in extList)
            {
                string candidate;
                // The extension is lower-cased, so "claude" with ".CMD" is tried, and returned, as
                // "claude.cmd".
                try { candidate = Path.Combine(dir, name + extension.ToLowerInvariant()); }
                catch (ArgumentException) { continue; } // a PATH entry with invalid characters
                if (fileExists(candidate)) return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// The shell to run: PowerShell 7 if it's on PATH, then Windows PowerShell 5,
    /// then cmd.
    /// </summary>
    /// <remarks>
    /// Every PowerShell path here is an absolute file resolved by <see cref="Find"/>.
    /// </remarks>
    public static Shell Choose(IReadOnlyList<string> pathDirs, string systemDir, string? comSpec,
                               Func<string, bool> fileExists)
    {
        // Only .exe counts for a shell, whatever PATHEXT holds.
        var exts = new[] { ".exe" };

        var pwsh = Find("pwsh", pathDirs, exts, fileExists);
        if (pwsh != null) return PowerShell(pwsh);

        // Windows PowerShell's own folder is tried after PATH.
        var winPs = System.IO.Path.Combine(systemDir, "WindowsPowerShell", "v1.0");
        // The system folder goes last, so a powershell.exe found earlier on PATH wins.
        var powershell = Find("powershell", pathDirs.Append(winPs), exts, fileExists);
        if (powershell != null) return PowerShell(powershell);

        // COMSPEC comes from the environment, so it's used only if the file exists;
        // otherwise cmd.exe in the system folder.
        var cmd = !string.IsNullOrEmpty(comSpec) && fileExists(comSpec) ? comSpec
                : System.IO.Path.Combine(systemDir, "cmd.exe");
        // cmd is started with its quoted path alone and no arguments.
        return new Shell(cmd, ShellKind.Cmd, Quote(cmd));
    }

    /// <summary>
    /// -NoLogo stops PowerShell printing its startup banner.
    /// </summary>
    static Shell PowerShell(string path) =>
        new(path, ShellKind.PowerShell, Quote(path) + " -NoLogo");

    /// <summary>
    /// Quoted so that a path with spaces stays a single program name.
    /// </summary>
    static string Quote(string path) => "\"" + path + "\"";

    /// <summary>
    /// The command that moves to <paramref name="folder"/> in the given shell's own
    /// dialect.
    /// </summary>
    public static string ChangeDirectory(ShellKind kind, string folder) =>
        kind == ShellKind.PowerShell
            ? "Set-Location -LiteralPath " + PowerShellLiteral(folder)
            : "cd /d " + CmdArgument(folder);

    /// <summary>
    /// <paramref name="text"/> as a PowerShell single-quoted string literal.
    /// </summary>
    /// <remarks>
    /// Only single quotes (including the typographic ones PowerShell treats alike) are
    /// special inside one, and each is doubled.
    /// </remarks>
    public static string PowerShellLiteral(string text)
    {
        var sb = new StringBuilder("'");
        foreach (var ch in text)
        {
            sb.Append(ch);
            // Each quote character is doubled with itself, so it's becomes 'it''s'.
            if (ch is '\'' or '‘' or '’' or '‚' or '‛') sb.Append(ch);
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>
    /// <paramref name="text"/> as an argument in a <c>cmd</c> command line.
    /// </summary>
    /// <remarks>
    /// Quoted as it stands, unless it contains '%': then cmd's metacharacters are
    /// ^-escaped, and so are the quotes, which cmd then passes on without reading them.
    /// </remarks>
    public static string CmdArgument(string text)
    {
        // Inside double quotes cmd takes & | < > ( ) ^ as text but still expands %NAME%. That is
        // why text holding '%' takes the other branch.
        if (!text.Contains('%')) return "\"" + text + "\"";

        var sb = new StringBuilder("^\"");
        foreach (var ch in text)
        {
            // Every metacharacter gets a caret, e.g. 100% &x becomes ^"100^% ^&x^": cmd reads no
            // quotes, while the program reads one argument inside them.
            if (ch is '%' or '&' or '(' or ')' or '<' or '>' or '^' or '|') sb.Append('^');
            sb.Append(ch);
        }
        return sb.Append("^\"").ToString();
    }

    /// <summary>The extensions that both shells can run directly.</summary>
    static List<string> Runnable(IEnumerable<string> extensions) =>
        extensions.Where(e => e.ToUpperInvariant() is ".EXE" or ".CMD" or ".BAT" or ".COM").ToList();

    /// <summary>
    /// Finds a command: folders on the shell's PATH first, then other folders, then a
    /// list of known install locations — using only extensions both shells can run.
    /// </summary>
    public static AgentLocation? FindAgent(string command, IReadOnlyList<string> shellPathDirs,
                                          IEnumerable<string> otherDirs,
                                          IEnumerable<string> knownPaths,
                                          IReadOnlyList<string> extensions,
                                          Func<string, bool> fileExists)
    {
        // Extensions such as .PS1 or .JS from PATHEXT are left out, so only a file either shell
        // can start is ever matched.
        var runnable = Runnable(extensions);
        var fromShell = Find(command, shellPathDirs, runnable, fileExists);
        // On the shell's PATH, so the command can be run by name.
        if (fromShell != null) return new(fromShell, true);

        // Found outside the shell's PATH, so it has to be run by its full path.
        var other = Find(command, otherDirs, runnable, fileExists);
        if (other != null) return new(other, false);

        // Known install locations: only fully-qualified paths that exist count.
        foreach (var knownPath in knownPaths)
            if (knownPath.Length > 0 && System.IO.Path.IsPathFullyQualified(knownPath) && fileExists(knownPath))
                return new(knownPath, false);

        // Null when no folder or known path has it.
        return null;
    }

    /// <summary>
    /// <paramref name="path"/> as the terminal should set it, or "" if a variable in it
    /// could not be expanded.
    /// </summary>
    /// <remarks>
    /// A leading ~ is the home folder. An unset variable is left behind as <c>%NAME%</c>
    /// by expansion, and a path still holding one would run the wrong program, so it
    /// gives "" — no override.
    /// </remarks>
    public static string ExpandAgentPath(string path, string home, Func<string, string> expandVariables)
    {
        // Whitespace goes first, so "  ~\bin" still counts as starting with ~.
        var trimmed = path.Trim();
        // Only a bare ~, or ~ followed by a separator, is the home folder; "~other" is left alone.
        // E.g. home C:\Users\me\ and ~/bin give C:\Users\me\bin.
        if (trimmed == "~") trimmed = home;
        else if (trimmed.StartsWith(@"~\", StringComparison.Ordinal) ||
                 trimmed.StartsWith("~/", StringComparison.Ordinal))
            trimmed = home.TrimEnd('\\', '/') + @"\" + trimmed[2..];

        // Variables are expanded after ~ is handled, so a variable whose value starts with ~ is
        // not taken as home.
        trimmed = expandVariables(trimmed);
        // A name between % signs with no backslash marks an unexpanded variable. C:\%NOPE%\a gives
        // "", while C:\100%\a is kept. Forward slashes then become backslashes.
        return trimmed.Contains('%') && Regex.IsMatch(trimmed, @"%[^%\\]+%") ? ""
             : trimmed.Replace('/', '\\');
    }

    /// <summary>The line that runs an agent, with its arguments.</summary>
    /// <remarks>
    /// <para>
    /// On the shell's PATH the command word is used, so the shell resolves it — unless a
    /// PowerShell script of the same name sits beside it, in which case the found file is
    /// named directly.
    /// </para>
    /// <para>
    /// Elsewhere the full path goes in the command line: under '&amp;' in PowerShell, which
    /// won't run a quoted program path any other way, or quoted under cmd.
    /// </para>
    /// </remarks>
    public static string RunAgent(ShellKind kind, AgentLocation location, string command,
                                  IEnumerable<string> args, Func<string, bool> fileExists)
    {
        string toRun;
        if (location.OnPath)
        {
            var folder = System.IO.Path.GetDirectoryName(location.Path) ?? "";
            // PowerShell picks a .ps1 over a .cmd or .exe of the same name in one folder. When a
            // script is present, the found file is named so the script is not the one run.
            var isScript = kind == ShellKind.PowerShell
                && fileExists(System.IO.Path.Combine(folder, command + ".ps1"));

            // The file name alone, e.g. claude.cmd, is still resolved through PATH but pins the
            // exact file.
            toRun = isScript ? System.IO.Path.GetFileName(location.Path)
                  : ShellArgument(kind, command);
        }
        else
            toRun = kind == ShellKind.PowerShell
                ? "& " + PowerShellLiteral(location.Path)
                : "\"" + location.Path + "\"";

        // Each argument is quoted separately, and only if it needs it.
        foreach (var arg in args)
            toRun += " " + ShellArgument(kind, arg);
        return toRun;
    }

    /// <summary>A text parameter, quoted only when its characters need it.</summary>
    public static string ShellArgument(ShellKind kind, string text)
    {
        // An empty argument falls through to quoting, so it arrives as '' or "" instead of
        // vanishing. E.g. --print and C:\x/y.md pass bare, while "two words" is quoted.
        if (text.Length > 0 && text.All(c =>
                char.IsAsciiLetterOrDigit(c) ||
                c is '-' or '_' or '.' or '\\' or '/' or ':' or '+' or '='))
            return text;
        return kind == ShellKind.PowerShell
            ? PowerShellLiteral(text)
            : CmdArgument(text);
    }

    /// <summary>
    /// What the terminal prints when the command isn't installed.
    /// </summary>
    /// <remarks>
    /// A blank line each side, and the name in bold.
    /// </remarks>
    public static string AgentNotInstalledMessage(string name, string docsUrl) =>
        $"\r\n\u001B[1m{name} isn't installed.\u001B[0m Install it from {docsUrl}, then choose Refresh.\r\n";

    /// <summary>Claude Code, found through the shared agent lookup.</summary>
    public static ClaudeLocation? FindClaude(IReadOnlyList<string> shellPathDirs,
                                             IEnumerable<string> otherDirs,
                                             IReadOnlyList<string> extensions,
                                             Func<string, bool> fileExists)
    {
        // No known install paths are checked for Claude Code.
        var location = FindAgent("claude", shellPathDirs, otherDirs, Array.Empty<string>(),
            extensions, fileExists);
        return location == null ? null : new(location.Path, location.OnPath);
    }

    public static string RunClaude(ShellKind kind, ClaudeLocation claude,
                                   Func<string, bool> fileExists) =>
        RunAgent(kind, new(claude.Path, claude.OnShellPath), "claude", Array.Empty<string>(),
            fileExists);

    public static string NotInstalledMessage =>
        AgentNotInstalledMessage("Claude Code", ClaudeDocsUrl);

    public static string AbbreviatePath(string path, string home, int maxLength = 60)
    {
        // Trailing separators are dropped before comparing. A path made only of separators, such
        // as "\", is kept whole.
        var trimmed = path.TrimEnd('\\', '/');
        if (trimmed.Length == 0) trimmed = path;

        var homeTrim = home.TrimEnd('\\', '/');
        // The home prefix must end at a separator, so home C:\Users\me does not shorten
        // C:\Users\mel\x.
        if (homeTrim.Length > 0 &&
            (trimmed.Equals(homeTrim, StringComparison.OrdinalIgnoreCase) ||
             (trimmed.StartsWith(homeTrim, StringComparison.OrdinalIgnoreCase) &&
              trimmed.Length > homeTrim.Length &&
              trimmed[homeTrim.Length] is '/' or '\\')))
        {
            trimmed = "~" + trimmed[homeTrim.Length..];
        }
        if (trimmed.Length <= maxLength) return trimmed;

        // Keeps the first segment and the last two, e.g. C:\a\b\c\d becomes C:\…\c\d. Three
        // segments or fewer stay as they are even when long, and the result can still exceed
        // maxLength.
        var parts = trimmed.Split('\\', '/');
        return parts.Length <= 3
            ? trimmed
            : parts[0] + "\\…\\" + parts[^2] + "\\" + parts[^1];
    }
}
