using System.Diagnostics;

namespace MarkdownReader;

/// <summary>
/// Finds the installed coding agents once, when a program first asks.
/// <para>
/// The login shell is run as a child process and read through a pipe.
/// <c>$SHELL</c> is taken as the user wrote it: an absolute, executable path
/// is used, anything else falls back to <see cref="PosixShell.FallbackShell"/>
/// rather than a PATH lookup that could find a program the user never chose.
/// The probes run off the main thread.
/// </para>
/// </summary>
internal static class AgentLocator
{
    /// <summary>
    /// One shared task, so concurrent callers wait on the same probes.
    /// </summary>
    private static Task<Dictionary<string, AgentLocation?>>? _found;

    /// <summary>
    /// Where an agent is: its command on the login shell's PATH, otherwise the
    /// first of its known install paths that is executable.
    /// <see langword="null"/> when none is found. <paramref name="onLoginPath"/>
    /// runs the shell's own lookup and <paramref name="isExecutable"/> checks a
    /// candidate path, both passed in so tests can stand in for them.
    /// </summary>
    public static AgentLocation? Locate(AgentDefinition agent,
        Func<string, bool> onLoginPath, Func<string, bool> isExecutable, string home)
    {
        // Only plain names reach the shell; anything else is looked for by install path alone.
        if (PosixShell.IsPlainCommand(agent.Command) && onLoginPath(agent.Command))
            return new AgentLocation(agent.Command, OnPath: true);

        foreach (string candidate in agent.PathsFor("linux"))
        {
            string path = PosixShell.ExpandHome(candidate, home);
            // Relative entries are dropped, since they would resolve against whatever the current
            // directory is.
            if (Path.IsPathRooted(path) && isExecutable(path))
                return new AgentLocation(path);
        }

        return null;
    }

    /// <summary>
    /// The line that starts an opened agent with the configured arguments:
    /// the command name bare when the login shell's PATH finds it, otherwise
    /// a single-quoted path.
    /// </summary>
    public static string CommandLine(AgentDefinition agent, AgentLocation location) =>
        PosixShell.CommandLine(location.Path, !location.OnPath, agent.Args);

    public static bool IsExecutable(string path)
    {
        try
        {
            // Any one execute bit counts, whether or not it applies to the current user.
            return File.Exists(path)
                && (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        // A file that cannot be stat'd cannot be launched either; that is a
        // miss, not a crash of the probe.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves every catalogued agent once, and again only for
    /// <paramref name="refresh"/> or after a failed run. Each agent is probed
    /// in parallel, so a blocking start-up file costs at most the probe's
    /// timeout rather than one timeout per agent.
    /// </summary>
    public static Task<Dictionary<string, AgentLocation?>> FindAllAsync(bool refresh = false)
    {
        // A faulted run is retried; a finished one is kept even when nothing was found.
        if (_found != null && !refresh && !_found.IsFaulted) return _found;

        // Shell, home and catalogue are read on the calling thread, before the work moves off it.
        string shell = PosixShell.Choose(Environment.GetEnvironmentVariable("SHELL"), IsExecutable);
        string home = Xdg.Home;
        IReadOnlyList<AgentDefinition> agents = AgentCatalog.Agents;
        // Assigned at once so a second call during the probes gets this same task.
        return _found = Task.Run(async () =>
        {
            (string Id, AgentLocation? Location)[] results = await Task.WhenAll(
                agents.Select(a => Task.Run(() => (a.Id,
                    Locate(a, cmd => PosixShell.OnLoginPath(shell, cmd, TimeSpan.FromSeconds(10)), IsExecutable, home)))));
            // A repeated agent id throws here, which faults the task, so the next call runs the
            // search again.
            return results.ToDictionary(r => r.Id, r => r.Location);
        });
    }
}

/// <summary>
/// The shell in which the embedded terminal and the agent probe both run.
/// </summary>
internal static class PosixShell
{
    public const string FallbackShell = "/bin/bash";

    /// <summary>
    /// The shell to spawn. An absolute, executable
    /// <paramref name="shellVariable"/> is taken exactly as it was written;
    /// bare names are refused so a shell is never resolved through PATH, which
    /// could resolve one the user never chose. An unset, relative or
    /// non-executable value falls back to <see cref="FallbackShell"/>, then to
    /// <c>/bin/sh</c>.
    /// </summary>
    public static string Choose(string? shellVariable, Func<string, bool> isExecutable)
    {
        if (!string.IsNullOrWhiteSpace(shellVariable)
            && Path.IsPathRooted(shellVariable) && isExecutable(shellVariable))
            return shellVariable;
        // "fish" (bare) or "./zsh" (relative) both end up as /bin/bash when it is executable.
        return isExecutable(FallbackShell) ? FallbackShell : "/bin/sh";
    }

    /// <summary>
    /// The argv that makes the shell read its login start-up files. Every word
    /// here is passed through unchanged, so none of them is shell syntax.
    /// </summary>
    public static string[] LoginArgs(string shell) => new[] { shell, "-l" };

    /// <summary>
    /// <paramref name="s"/> as one shell word, every character taken literally:
    /// <c>cd 'whatever/which/folder/contains/your/data'</c>.
    /// </summary>
    public static string Quote(string s) => "'" + s.Replace("'", @"'\''") + "'";

    /// <summary>The line a shell is started with so the tab opens where the document is.</summary>
    public static string ChangeDirectory(string folder) => "cd " + Quote(folder);

    /// <summary>
    /// A command line for a shell: the program itself - left bare for the
    /// shell's own PATH to resolve, or single-quoted when it is a path - then
    /// its arguments each quoted only when they would not survive unquoted.
    /// </summary>
    public static string CommandLine(string commandOrPath, bool quote, IEnumerable<string> args) =>
        string.Join(" ", new[] { quote ? Quote(commandOrPath) : commandOrPath }.Concat(args.Select(QuoteIfNeeded)));

    /// <summary><paramref name="s"/> as one shell word, left bare when nothing in it could change its meaning.</summary>
    public static string QuoteIfNeeded(string s) =>
        s.Length > 0 && s.All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or ',' or '-' or '.' or '/' or ':' or '=' or '@' or '_')
            ? s : Quote(s);

    /// <summary>
    /// A folder path for display: under <paramref name="home"/> as <c>~</c>,
    /// and once longer than <paramref name="maxLength"/> cut to its first and
    /// last two components - <c>~/…/Docs/Notes</c>. Only whole components are
    /// dropped, so a folder's name is never shortened.
    /// </summary>
    public static string AbbreviatePath(string path, string home, int maxLength = 60)
    {
        // A lone "/" is kept; other trailing slashes are dropped before comparing.
        string p = path.Length > 1 ? path.TrimEnd('/') : path;
        string h = home.TrimEnd('/');

        // The separator check keeps "/home/u" from matching "/home/u2".
        if (h.Length > 0 && (p == h || (p.StartsWith(h, StringComparison.Ordinal) && p.Length > h.Length && p[h.Length] == '/')))
            p = "~" + p[h.Length..];

        if (p.Length <= maxLength) return p;

        string[] parts = p.Split('/');
        // With four parts or fewer nothing whole can be dropped, so the path is returned at full
        // length.
        if (parts.Length <= 4) return p;

        // An absolute path splits with an empty first part, so its head is "/" plus the first
        // folder: a long "/srv/a/b/c/d" becomes "/srv/…/c/d".
        string head = parts[0].Length == 0 ? "/" + parts[1] : parts[0];
        return $"{head}/…/{parts[^2]}/{parts[^1]}";
    }

    /// <summary>
    /// Whether an agent's name resolves on the PATH of a login shell, so its
    /// start-up files decide, and it runs only that one lookup.
    /// </summary>
    public static bool OnLoginPath(string shell, string command, TimeSpan timeout)
    {
        // Only a plain name goes into the command line: anything else could
        // run before or instead of the lookup.
        if (!IsPlainCommand(command)) return false;
        try
        {
            using Process? probe = Process.Start(new ProcessStartInfo(shell)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                ArgumentList = { "-l", "-c", "command -v " + Quote(command) },
            });
            if (probe == null) return false;
            // Start-up files that read input get end-of-file instead of waiting forever.
            probe.StandardInput.Close();
            // Both pipes are read before waiting on exit, so a full pipe cannot stall the child.
            Task<string> found = probe.StandardOutput.ReadToEndAsync();
            // Read so the pipe never backs up, but never acted on: a shell's
            // start-up files are also where things are printed.
            probe.StandardError.ReadToEndAsync();
            if (!probe.WaitForExit(timeout))
            {
                // Start-up files can start children of their own, so the whole tree goes.
                // InvalidOperationException means it has already exited.
                try { probe.Kill(entireProcessTree: true); }
                catch (InvalidOperationException) { }
                return false;
            }
            // The read is bounded too. Exit code zero alone is not enough; some path must have
            // been printed.
            return probe.ExitCode == 0 && found.Wait(timeout) && found.Result.Trim().Length > 0;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            return false;
        }
    }

    /// <summary><paramref name="command"/> holds only letters, digits and characters no shell treats specially.</summary>
    public static bool IsPlainCommand(string command) =>
        command.Length > 0 && command.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');

    /// <summary>
    /// <paramref name="path"/> with a leading <c>~</c> resolved against
    /// <paramref name="home"/>.
    /// </summary>
    public static string ExpandHome(string path, string home) =>
        path == "~" ? home : path.StartsWith("~/", StringComparison.Ordinal) ? Path.Combine(home, path[2..]) : path;
}
