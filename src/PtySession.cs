using System.Runtime.InteropServices;
using System.Text;

namespace MarkdownReader;

/// <summary>A pseudo-terminal running a shell. The master side is read by a background thread of our own and the session is driven through a bare file descriptor.<para/>The child is launched with <c>posix_spawn</c> as a session leader, with the terminal's slave end as its standard streams. Every signal is reset to its default and none is blocked, so <see cref="Dispose"/> can reach everything the user started.</summary>
internal sealed class PtySession : IDisposable
{
    private readonly int _master;
    private readonly Thread _reader;
    private readonly int[] _wake = new int[2];      // a fd we can poll alongside the master
    private volatile bool _disposed;
    /// <summary>
    /// Set to 1 once the child is collected. The reader thread and the disposal task both call
    /// Reap, and later calls then return without waiting again.
    /// </summary>
    private int _exited;

    public int Pid { get; }

    /// <summary>The bytes the program wrote — never empty, and not valid UTF-8 by themselves.</summary>
    public event Action<byte[]>? Output;

    /// <summary>The session's process has gone and its terminal closed. Raised once.</summary>
    public event Action? Ended;

    private PtySession(int master, int pid, int wakeRead, int wakeWrite)
    {
        _master = master;
        Pid = pid;
        _wake[0] = wakeRead;
        _wake[1] = wakeWrite;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "pty reader" };
    }

    public static PtySession Start(string shell, IReadOnlyList<string> args, string folder, IReadOnlyList<string> environment, int cols, int rows)
    {
        // O_NOCTTY keeps the master from becoming this process's controlling terminal, and
        // O_CLOEXEC keeps the spawned shell from inheriting it.
        var master = Libc.posix_openpt(Libc.O_RDWR | Libc.O_NOCTTY | Libc.O_CLOEXEC);
        if (master < 0) throw Error("open a pseudo-terminal");
        var wake = new int[2];
        try
        {
            if (Libc.grantpt(master) != 0 || Libc.unlockpt(master) != 0) throw Error("unlock the pseudo-terminal");
            var name = new byte[256];
            var rc = Libc.ptsname_r(master, name, (UIntPtr)name.Length);
            if (rc != 0) throw new IOException($"Couldn't name the pseudo-terminal (error {rc}).");
            // ptsname_r writes a NUL-terminated name. Only the bytes before the first NUL are
            // used, or the whole buffer if none is found.
            var slave = Encoding.UTF8.GetString(name, 0, Array.IndexOf(name, (byte)0) is var i && i >= 0 ? i : name.Length);

            // Set before the spawn so the shell sees the right size from the start.
            SetSize(master, cols, rows);
            if (Libc.pipe2(wake, Libc.O_CLOEXEC) != 0) throw Error("create a pipe");
            var pid = Spawn(shell, args, folder, environment, slave);
            return new PtySession(master, pid, wake[0], wake[1]);
        }
        catch
        {
            Libc.close(master);
            // The pipe array starts as zeros, so a non-zero entry means pipe2 got as far as
            // creating it.
            if (wake[0] > 0) Libc.close(wake[0]);
            if (wake[1] > 0) Libc.close(wake[1]);
            throw;
        }
    }

    private static IOException Error(string what)
        => new($"Couldn't {what}: {Marshal.GetPInvokeErrorMessage(Libc.LastError)}");

    private static int Spawn(string shell, IReadOnlyList<string> args, string folder, IReadOnlyList<string> environment, string slave)
    {
        // Raw memory for libc's opaque spawn attributes, file actions and two signal sets, each
        // large enough for what libc writes there.
        var attrs = Marshal.AllocHGlobal(Libc.SpawnAttrSize);
        var actions = Marshal.AllocHGlobal(Libc.FileActionsSize);
        var everything = Marshal.AllocHGlobal(Libc.SigSetSize);
        var nothing = Marshal.AllocHGlobal(Libc.SigSetSize);
        var strings = new List<nint>();
        nint Str(string s) { var p = Marshal.StringToCoTaskMemUTF8(s); strings.Add(p); return p; }
        // Destroy is called in finally only for structures whose init succeeded.
        var attrsOk = false; var actionsOk = false;
        try
        {
            if (Libc.posix_spawnattr_init(attrs) != 0) throw new IOException("posix_spawnattr_init failed.");
            attrsOk = true;
            if (Libc.posix_spawn_file_actions_init(actions) != 0) throw new IOException("posix_spawn_file_actions_init failed.");
            actionsOk = true;

            Libc.sigfillset(everything); Libc.sigemptyset(nothing);
            // Every signal back to its default disposition, none blocked, in a session of its own.
            Libc.posix_spawnattr_setsigdefault(attrs, everything);
            Libc.posix_spawnattr_setsigmask(attrs, nothing);
            // SETSID makes the child leader of a new session and process group, so its group id
            // equals Pid; ForegroundPrograms and Dispose both rely on that.
            Libc.posix_spawnattr_setflags(attrs, Libc.POSIX_SPAWN_SETSID | Libc.POSIX_SPAWN_SETSIGDEF | Libc.POSIX_SPAWN_SETSIGMASK);

            // The slave end goes to fd 0 once the session is this child's, and the kernel makes it the terminal's controlling tty.
            if (Libc.posix_spawn_file_actions_addopen(actions, 0, slave, Libc.O_RDWR, 0) != 0
                || Libc.posix_spawn_file_actions_adddup2(actions, 0, 1) != 0
                || Libc.posix_spawn_file_actions_adddup2(actions, 0, 2) != 0
                || Libc.posix_spawn_file_actions_addchdir_np(actions, folder) != 0)
                throw new IOException("Couldn't prepare the shell's terminal.");

            // argv[0] comes from args, not from shell, so args must start with the program's own
            // name.
            var argv = args.Select(Str).Append(0).ToArray();    // NULL-terminated
            var envp = environment.Select(Str).Append(0).ToArray();
            // posix_spawn returns its error number rather than setting errno, which is why status
            // goes into the message.
            var status = Libc.posix_spawn(out var pid, shell, actions, attrs, argv, envp);
            if (status != 0) throw new IOException($"Couldn't start {shell}: {Marshal.GetPInvokeErrorMessage(status)}");
            return pid;
        }
        finally
        {
            if (actionsOk) Libc.posix_spawn_file_actions_destroy(actions);
            if (attrsOk) Libc.posix_spawnattr_destroy(attrs);
            foreach (var s in strings) Marshal.FreeCoTaskMem(s);
            Marshal.FreeHGlobal(attrs); Marshal.FreeHGlobal(actions); Marshal.FreeHGlobal(everything); Marshal.FreeHGlobal(nothing);
        }
    }

    private static void SetSize(int fd, int cols, int rows)
    {
        // Clamped so the ushort cast cannot wrap: 0 becomes 1 and 70000 becomes 1000.
        var size = new Libc.WinSize { Cols = (ushort)Math.Clamp(cols, 1, 1000), Rows = (ushort)Math.Clamp(rows, 1, 1000) };
        Libc.ioctl(fd, Libc.TIOCSWINSZ, ref size);
    }

    /// <summary>Start reading. Separate from <see cref="Start"/> so the caller can subscribe to <see cref="Output"/> and <see cref="Ended"/> before anything arrives.</summary>
    public void Run()
    {
        // Ignore a second start: Thread.Start throws if the thread has already been started.
        if (_disposed || (_reader.ThreadState & ThreadState.Unstarted) == 0) return;
        _reader.Start();
    }

    /// <summary>The programs running in the foreground job of the shell's terminal, outermost first and each one spelled out as it was invoked, flags and all — <c>sudo</c> wrapping <c>claude --dangerously-skip-permissions</c> comes back as two descriptions, not a count. Empty when the user is at a prompt. The shell itself is excluded, so "is anything running" is just "is the list non-empty".</summary>
    public List<IReadOnlyList<string>> ForegroundPrograms()
    {
        var result = new List<IReadOnlyList<string>>();
        if (_disposed) return result;
        // Returns the terminal's foreground process group, or a negative value on failure.
        var group = Libc.tcgetpgrp(_master);
        // The shell's own group in the foreground means the user is at a prompt.
        if (group <= 0 || group == Pid) return result;
        // The leader first, its helpers after — otherwise the list would open with whichever child happened to have the lowest pid.
        foreach (var member in ProcessGroup(group).OrderBy(p => p == group ? 0 : 1))
        {
            var argv = Argv(member);
            if (argv is { Count: > 0 }) result.Add(argv);
        }
        return result;
    }

    private static IEnumerable<int> ProcessGroup(int group)
    {
        IEnumerable<string> entries;
        // Materialised inside the try because an iterator cannot yield from a try that has a
        // catch; a listing error then ends the sequence empty.
        try { entries = Directory.EnumerateDirectories("/proc").ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }
        foreach (var entry in entries)
        {
            // Non-numeric entries such as "self" are not processes.
            if (!int.TryParse(Path.GetFileName(entry), out var pid)) continue;
            string stat;
            // A process can exit between the listing and this read; it is then skipped.
            try { stat = File.ReadAllText(Path.Combine(entry, "stat")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            // comm can contain spaces and parentheses, so everything is read after the last ')' — the rest of the line is fixed-format: state, ppid, pgrp.
            var fields = stat[(stat.LastIndexOf(')') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 2 && int.TryParse(fields[2], out var pgrp) && pgrp == group) yield return pid;
        }
    }

    /// <summary>A process's own command line, one entry per argument exactly as it reached exec — NUL-separated, no terminator.</summary>
    private static List<string>? Argv(int pid)
    {
        try
        {
            var raw = File.ReadAllBytes($"/proc/{pid}/cmdline");
            // Kernel threads have an empty cmdline, which leads to the comm fallback below.
            var parts = Encoding.UTF8.GetString(raw).Split('\0').ToList();
            // The file ends with the NUL that terminates the last argument, so the empty string after it is an artefact, not an argument — an empty argument in the middle is real, though, and kept.
            if (parts.Count > 0 && parts[^1].Length == 0) parts.RemoveAt(parts.Count - 1);
            if (parts.Count > 0) return parts;
            // A process without a command line still has its name in comm.
            return new List<string> { File.ReadAllText($"/proc/{pid}/comm").Trim() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Resize(int cols, int rows) { if (!_disposed) SetSize(_master, cols, rows); }

    public unsafe void Write(byte[] data)
    {
        if (_disposed) return;
        fixed (byte* p = data)
        {
            for (var offset = 0; offset < data.Length;)
            {
                // write may take only part of the data; the loop resumes at the new offset. EINTR
                // and EAGAIN retry the same chunk, and any other error drops the rest.
                var n = Libc.write(_master, p + offset, (UIntPtr)(data.Length - offset));
                if (n < 0)
                {
                    var err = Libc.LastError;
                    if (err is Libc.EINTR or Libc.EAGAIN) continue;
                    return;
                }
                offset += (int)n;
            }
        }
    }

    private void ReadLoop()
    {
        var buffer = new byte[65536];
        var descriptors = new Libc.PollFd[2];
        while (!_disposed)
        {
            descriptors[0].Fd = _master; descriptors[0].Events = Libc.POLLIN; descriptors[0].REvents = 0;
            descriptors[1].Fd = _wake[0]; descriptors[1].Events = Libc.POLLIN; descriptors[1].REvents = 0;

            // Hangup ends the session only once nothing is left to read; read() returning 0 ends it as well.
            if (Libc.poll(descriptors, 2, -1) < 0)
            {
                if (Libc.LastError == Libc.EINTR) continue;
                break;
            }
            if (descriptors[1].REvents != 0 || _disposed) break;

            if ((descriptors[0].REvents & Libc.POLLIN) != 0)
            {
                var n = Libc.read(_master, buffer, (UIntPtr)buffer.Length);
                // Copied because the buffer is reused by the next read while subscribers may keep
                // the array.
                if (n > 0) { Output?.Invoke(buffer.AsSpan(0, (int)n).ToArray()); continue; }
                // Any other error ends the session, including the one the master reports once no
                // slave side is open.
                if (n == 0 || Libc.LastError is not (Libc.EINTR or Libc.EAGAIN)) break;
            }
            else if ((descriptors[0].REvents & (Libc.POLLHUP | Libc.POLLERR | Libc.POLLNVAL)) != 0)
            {
                break;
            }
        }

        // After Dispose, the disposal task does the reaping, so Ended is never raised for a
        // disposed session.
        if (_disposed) return;
        // A blocking wait is acceptable here because this is the reader's own thread.
        Reap(wait: true);
        Ended?.Invoke();
    }

    /// <summary>Collects the session's exit status — without it the kernel keeps the process as a zombie, which then sits in the task manager until the application itself ends.</summary>
    private bool Reap(bool wait)
    {
        if (Volatile.Read(ref _exited) != 0) return true;
        int reaped;
        do { reaped = Libc.waitpid(Pid, out _, wait ? 0 : Libc.WNOHANG); }
        while (reaped < 0 && Libc.LastError == Libc.EINTR);
        if (reaped == Pid || reaped < 0)
        {
            // A pid already collected elsewhere reports back as invalid — either way the child is gone.
            Volatile.Write(ref _exited, 1);
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // Hang up the shell and its foreground job and wake the reader. Waiting for the shell to exit happens off the caller's thread, and the descriptors are closed only after the reader has stopped.
        var group = Libc.tcgetpgrp(_master);      // read before the hangup, while the job is still there
        var groups = new List<int> { Pid };
        if (group > 0 && group != Pid) groups.Add(group);
        foreach (var g in groups) Libc.kill(-g, Libc.SIGHUP);
        // This write makes the reader's poll return, so it stops at the wake check without reading
        // again and without raising Ended.
        unsafe { byte one = 1; Libc.write(_wake[1], &one, (UIntPtr)1); }

        _ = Task.Run(async () =>
        {
            // Up to 30 polls 100 ms apart give the hung-up processes about three seconds before
            // they are killed.
            for (var i = 0; i < 30 && !Reap(wait: false); i++) await Task.Delay(100);
            if (!Reap(wait: false))
            {
                foreach (var g in groups) Libc.kill(-g, Libc.SIGKILL);
                Libc.kill(Pid, Libc.SIGKILL);
                Reap(wait: true);
            }
            // The reader stops before the descriptors it polls are closed.
            if ((_reader.ThreadState & ThreadState.Unstarted) == 0) _reader.Join(TimeSpan.FromSeconds(5));
            Libc.close(_master);
            Libc.close(_wake[0]);
            Libc.close(_wake[1]);
        });
    }

    /// <summary>The environment for the shell: the given variables, minus any without a name or with '=' in it, plus the terminal's own settings and a UTF-8 locale where none is set, sorted by name.</summary>
    /// <param name="current">The variables to start from; a parameter so the rule is testable without changing this process's own variables.</param>
    public static List<string> Environment(IDictionary<string, string> current)
    {
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, value) in current)
        {
            if (string.IsNullOrEmpty(key) || value is null || key.Contains('=')) continue;     // never actually set, but unrepresentable if it were
            variables[key] = value;
        }
        variables["TERM"] = "xterm-256color";
        variables["COLORTERM"] = "truecolor";
        variables["TERM_PROGRAM"] = "MarkdownReader";
        // Only LANG and LC_ALL count; LC_CTYPE set on its own still gets LANG added.
        if (!variables.ContainsKey("LANG") && !variables.ContainsKey("LC_ALL")) variables["LANG"] = "C.UTF-8";
        // Both belong to this application's own launch, not to the shell.
        variables.Remove("DESKTOP_STARTUP_ID");
        variables.Remove("XDG_ACTIVATION_TOKEN");
        // Ordinal sort puts "A=1" before "a=1", so the order does not depend on the culture.
        return variables.Select(p => p.Key + "=" + p.Value).OrderBy(s => s, StringComparer.Ordinal).ToList();
    }
}
