using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MarkdownReader {
    // Unix syscalls, declared by hand for the ABIs this app runs on: glibc's posix_spawn and LP64 C
    // structs. GLib and GIO marshal these for us; libc & friends do not.
    //
    // The structs are declared as byte buffers on purpose. posix_spawn's file_actions and attr are
    // opaque handles allocated by libc; their layouts are implementation-specific and the man pages
    // forbid touching them. The mask and defaults arguments are sigset_t, a 128-byte bitmask, so pass
    // them as IntPtr.
    internal static partial class Libc {
        private const string Lib = "libc.so.6";
        public const int O_RDWR = 2;
        public const int O_NOCTTY = 256;
        public const int O_CLOEXEC = 0x80000;
        public const int EINTR = 4;
        public const int EIO = 5;
        public const int EAGAIN = 11;
        public const int SIGHUP = 1;
        public const int SIGKILL = 9;
        public const int WNOHANG = 1;
        public const short POLLIN = 1;
        public const short POLLERR = 8;
        public const short POLLHUP = 16;
        public const short POLLNVAL = 32;
        public const ulong TIOCSWINSZ = 0x5414;
        // posix_spawnattr_setflags bits. SETSIGDEF resets the given signals to default so the child
        // does not inherit the handlers the host stack installs (dotnet's TTY SIGINT/SIGTSTP restore is
        // the reason this matters); SETSIGMASK clears the inherited mask; SETSID makes the child a
        // session leader so the PTY can become its controlling terminal. It must not be combined with
        // SETPGROUP, which fails with EPERM.
        public const short POSIX_SPAWN_SETSIGDEF = 4;
        public const short POSIX_SPAWN_SETSIGMASK = 8;
        public const short POSIX_SPAWN_SETSID = 128;
        // struct passwd on glibc LP64: two char* fields, the uid and the gid precede pw_gecos.
        public const int PasswdGecosOffset = 24;
        public const int SpawnAttrSize = 1024;
        public const int FileActionsSize = 512;
        public const int SigSetSize = 128;
        [LibraryImport(Lib)] public static partial uint getuid();
        [LibraryImport(Lib)] public static partial int posix_spawnattr_init(nint attr);
        [LibraryImport(Lib)] public static partial int posix_spawnattr_destroy(nint attr);
        [LibraryImport(Lib)] public static partial int posix_spawnattr_setflags(nint attr, short flags);
        [LibraryImport(Lib)] public static partial int posix_spawnattr_setsigmask(nint attr, nint sigmask);
        [LibraryImport(Lib)] public static partial int posix_spawnattr_setsigdefault(nint attr, nint sigdefault);
        [LibraryImport(Lib)] public static partial int sigemptyset(nint set);
        [LibraryImport(Lib)] public static partial int sigfillset(nint set);
        [LibraryImport(Lib)] public static partial int posix_spawn_file_actions_init(nint actions);
        [LibraryImport(Lib)] public static partial int posix_spawn_file_actions_destroy(nint actions);
        [LibraryImport(Lib)] public static partial int posix_spawn_file_actions_adddup2(nint actions, int fd, int newfd);
        [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)] public static partial int posix_spawn_file_actions_addopen(nint actions, int fd, string path, int oflag, uint mode);
        [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)] public static partial int posix_spawn_file_actions_addchdir_np(nint actions, string path);
        [LibraryImport(Lib, StringMarshalling = StringMarshalling.Utf8)] public static partial int posix_spawn(out int pid, string path, nint fileActions, nint attrp, nint[] argv, nint[] envp);
        [LibraryImport(Lib, SetLastError = true)] public static partial int posix_openpt(int flags);
        [LibraryImport(Lib, SetLastError = true)] public static partial int grantpt(int fd);
        [LibraryImport(Lib, SetLastError = true)] public static partial int unlockpt(int fd);
        [LibraryImport(Lib, SetLastError = true)] public static partial int ptsname_r(int fd, byte[] buf, nuint buflen);
        [LibraryImport(Lib, SetLastError = true)] public static partial int ioctl(int fd, ulong request, ref WinSize size);
        [LibraryImport(Lib, SetLastError = true)] public static partial nint read(int fd, byte[] buf, nuint count);
        [LibraryImport(Lib, SetLastError = true)] public static unsafe partial nint write(int fd, byte* buf, nuint count);
        [LibraryImport(Lib, SetLastError = true)] public static partial int close(int fd);
        [LibraryImport(Lib, SetLastError = true)] public static partial int pipe2(int[] fds, int flags);
        /// <summary>
        /// [In, Out] carries the REvents set by poll back into the caller's array.
        /// </summary>
        [LibraryImport(Lib, SetLastError = true)] public static partial int poll([In, Out] PollFd[] fds, nuint nfds, int timeout);
        [LibraryImport(Lib, SetLastError = true)] public static partial int kill(int pid, int sig);
        [LibraryImport(Lib, SetLastError = true)] public static partial int waitpid(int pid, out int status, int options);
        [LibraryImport(Lib, SetLastError = true)] public static partial int tcgetpgrp(int fd);
        [LibraryImport(Lib, SetLastError = true)] public static partial nint getpwuid(uint uid);

        /// <summary>
        /// Read this straight after a SetLastError call; any later P/Invoke may overwrite it.
        /// </summary>
        public static int LastError => Marshal.GetLastPInvokeError();

        /// <summary>
        /// Mirrors struct pollfd: int fd, short events, short revents, 8 bytes. poll writes REvents
        /// in place and leaves Events alone.
        /// </summary>
        public struct PollFd {
            public int Fd;
            public short Events;
            public short REvents;
        }

        /// <summary>
        /// Field order and widths match the kernel's struct winsize, 8 bytes in all; ioctl with
        /// TIOCSWINSZ reads it by position, so do not reorder or widen the fields.
        /// </summary>
        public struct WinSize {
            public ushort Rows;
            public ushort Cols;
            public ushort XPixel;
            public ushort YPixel;
        }
    }

    // XDG base directory resolution. The freedesktop spec ignores relative paths outright, and treats a
    // missing variable the same as an empty one, so both fall back to the default under the home folder.
    internal static class Xdg {
        // rwx --- --- for folders; private files start 0600 so a secret never exists world-readable.
        private const UnixFileMode PrivateDir = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        public static string ConfigFolder => AppSettings.AppDataFolder;
        public static string DataFolder => Path.Combine(BaseDir("XDG_DATA_HOME", ".local/share"), "markdown-reader");
        public static string CacheFolder => Path.Combine(BaseDir("XDG_CACHE_HOME", ".cache"), "markdown-reader");

        public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string BaseDir(string variable, string fallback) =>
            BaseDir(Environment.GetEnvironmentVariable(variable), Home, fallback);

        public static string BaseDir(string value, string home, string fallback) =>
            string.IsNullOrEmpty(value) || !Path.IsPathRooted(value) ? Path.Combine(home, fallback) : value;

        public static void PrepareFolders() {
            foreach (string dir in new[] { ConfigFolder, DataFolder }) {
                // A folder that cannot be created or restricted is skipped here; other exception
                // types still propagate.
                try { EnsurePrivateFolder(dir); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// An existing folder is reset to 0700 on every call, even if its mode was loosened.
        /// </summary>
        public static void EnsurePrivateFolder(string dir) {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir, PrivateDir);
            else
                File.SetUnixFileMode(dir, PrivateDir);
        }

        // Write to a sibling then rename over the destination: a crash or a concurrent run can never
        // leave a half-written settings file, and the mode is set while the file is still empty.
        public static void WritePrivateFile(string path, byte[] data) {
            EnsurePrivateFolder(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            // FileMode.Create truncates any temp file left by an earlier interrupted write.
            using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = PrivateFile })) {
                stream.Write(data);
            }
            // Create's mode is filtered by umask; force the final mode.
            File.SetUnixFileMode(temp, PrivateFile);
            // The temp file is a sibling, so this is a rename within one file system that replaces
            // the destination in one step.
            File.Move(temp, path, overwrite: true);
        }

        public static void RestrictFile(string path) {
            // A missing file is left alone, and permission or I/O errors are ignored.
            try { if (File.Exists(path)) File.SetUnixFileMode(path, PrivateFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        // Hand the target to GIO's default handler first; local paths go over as file URIs. If GIO
        // fails, fall back to xdg-open.
        public static bool Open(string target) {
            try {
                if (Gio.AppInfoHelper.LaunchDefaultForUri(Uri.TryCreate(target, UriKind.Absolute, out var uri) && !uri.IsFile ? target : new Uri(Path.GetFullPath(target)).AbsoluteUri, null))
                    return true;
            } catch (Exception ex) when (ex is GLib.GException or UriFormatException or ArgumentException) { }
            // Reached when GIO reports failure or throws; xdg-open gets the original target, not
            // the file URI.
            return Run("xdg-open", target);
        }

        public static bool Run(string program, params string[] args) {
            var info = new ProcessStartInfo(program) { UseShellExecute = false };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            try {
                // True means only that the process started; it is not awaited and its exit status
                // is never checked. Disposing the Process releases the handle without stopping the
                // child.
                using var process = Process.Start(info);
                return process != null;
            } catch (Win32Exception) { return false; }
        }

        public static string FindOnPath(string name) {
            // Directories are tried in PATH order and the first existing file wins. Returns null
            // when PATH is unset or nothing matches.
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries)) {
                var path = Path.Combine(dir, name);
                if (File.Exists(path)) return path;
            }
            return null;
        }
    }
}
