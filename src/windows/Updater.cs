/*
 * Checks a version feed and replaces the running single-file exe with a newer build. A WinForms
 * timer ticks 15 seconds after start and then hourly; each tick clears old download folders once
 * and, when automatic checks are on and a day has passed, runs CheckAsync. A newer version that
 * this Windows can run and that was not skipped is offered in an UpdateForm, and _checking and
 * _form keep a second fetch or offer from starting. DownloadAsync fetches, limits, verifies and
 * extracts the package; InstallAndRestart closes the documents and hands the swap to a PowerShell
 * script that UpdateHelper starts.
 */
using System.ComponentModel;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace MarkdownReader;

/// <summary>
/// Keeps the app up to date: checks the update feed and, once the user agrees, downloads and verifies the new version,
/// asks the documents to close, and restarts.
/// </summary>
internal sealed class Updater : IDisposable
{
    /// <summary>
    /// The shared client has no timeout: the feed request gets its own 30-second limit, and a
    /// download is bounded by the stall timer instead, so a slow but steady download is not cut off
    /// for taking long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);
    private static readonly TimeSpan FeedTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The longest a download may go without a chunk arriving, counting the wait for response
    /// headers too.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// 500 MiB, checked against the declared Content-Length and again against the bytes actually
    /// received, since the header can be absent.
    /// </summary>
    private const long MaxDownload = 500L * 1024 * 1024;

    /// <summary>The file in the update that becomes this version, and what's stored in the folder it runs from.</summary>
    public const string ExeName = "MarkdownReader.exe";

    private readonly MultiWindowContext _context;
    /// <summary>
    /// Only the first tick comes after 15 seconds; OnTick sets the interval to an hour.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 * 1000 };
    /// <summary>
    /// Set while a fetch is awaiting; _cleaned makes the folder cleanup run once per process, and
    /// _form is the open offer window, if any.
    /// </summary>
    private bool _checking;
    private bool _cleaned;
    private UpdateForm? _form;

    public Updater(MultiWindowContext context)
    {
        _context = context;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Dispose() => _timer.Dispose();

    /// <summary>The version of this build.</summary>
    public static Version CurrentVersion =>
        UpdateFeed.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>Where the running version is kept. Under Windows" own folders, so downloading and restarting need no admin rights.</summary>
    public static string LocalFolder =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Markdown Reader");

    private static string UpdateFolder => System.IO.Path.Combine(LocalFolder, "Update");

    /// <summary>A fresh check from the Help menu, or the daily one while the app is running.</summary>
    public async Task CheckAsync(Form? owner)
    {
        if (_form is { IsDisposed: false })
        {
            // Already offering — that's what they'll see if they ask again.
            if (owner != null)
            {
                _form.Show();
                _form.Activate();
            }
            return;
        }

        // A request that comes while a fetch is in flight is dropped with no message, even from
        // the menu.
        if (_checking)
            return;
        _checking = true;
        if (owner != null)
            owner.UseWaitCursor = true;

        try
        {
            // Any of the caught fetch or parse failures skips the next line, so LastUpdateCheck is
            // stamped only after a feed was read and parsed.
            UpdateInfo update = await FetchAsync();
            AppSettings.LastUpdateCheck = DateTimeOffset.UtcNow;

            if (!UpdateFeed.IsNewer(update.Version, CurrentVersion))
            {
                if (owner != null)
                    Tell(owner, $"You're up to date.\n\n{Edition.DisplayName} {CurrentVersion.ToString(Digits(CurrentVersion))} is the latest version.",
                        MessageBoxIcon.Information);
                return;
            }

            // An update that needs a newer Windows is never shown in a form; the automatic check
            // says nothing about it and does not mark it skipped.
            if (update.MinimumOS is Version minimumOS && UpdateFeed.Normalize(Environment.OSVersion.Version) < minimumOS)
            {
                if (owner != null)
                    Tell(owner, $"Version {update.VersionText} is available, but it needs Windows {minimumOS.ToString(Digits(minimumOS))} or later.",
                        MessageBoxIcon.Information);
                return;
            }

            if (owner == null && AppSettings.SkippedUpdateVersion == update.VersionText)
                return;

            _form = new UpdateForm(this, update);
            // Clearing _form when the window closes lets the next check open a new offer.
            _form.FormClosed += (_, _) => _form = null;
            _form.Show();           // a window of its own, so the editor stays usable
            _form.Activate();
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or FormatException or IOException)
        {
            // Only a menu check reports the failure; the automatic one stays silent and, with
            // LastUpdateCheck unchanged, runs again at the next hourly tick.
            if (owner != null)
                Tell(owner, "Couldn't check for updates. Check your internet connection and try again.\n\n"
                    + (ex is OperationCanceledException ? "The server didn't answer in time." : ex.Message), MessageBoxIcon.Warning);
        }
        finally
        {
            // Reset in finally, so an exception not caught above still leaves later checks free;
            // the wait cursor is cleared only on a window that still exists.
            _checking = false;
            if (owner is { IsDisposed: false })
                owner.UseWaitCursor = false;
        }
    }

    private static int Digits(Version version) =>
        version.Revision > 0 ? 4 : version.Build > 0 ? 3 : 2;

    private static void Tell(Form owner, string text, MessageBoxIcon icon)
    {
        // The owner may have closed while the check awaited, so the box is then shown without an
        // owner.
        if (owner.IsDisposed)
            MessageBox.Show(text, Edition.DisplayName, MessageBoxButtons.OK, icon);
        else
            MessageBox.Show(owner, text, Edition.DisplayName, MessageBoxButtons.OK, icon);
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        _timer.Interval = 60 * 60 * 1000;
        // Done at the first tick that finds no offer open, since an open offer may be downloading
        // into the Update folder.
        if (!_cleaned && _form is null)
        {
            _cleaned = true;
            try
            {
                if (Directory.Exists(UpdateFolder))
                    Directory.Delete(UpdateFolder, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only leftover space.
            }
        }

        if (!AppSettings.AutoCheckUpdates)
            return;
        // A LastUpdateCheck in the future gives a negative difference, which is under a day, so
        // after the clock is set back the checks wait until it catches up.
        if (AppSettings.LastUpdateCheck is { } last && DateTimeOffset.UtcNow - last < CheckInterval)
            return;
        await CheckAsync(null);
    }

    private static async Task<UpdateInfo> FetchAsync()
    {
        Uri url = UpdateFeed.FeedUrl(CurrentVersion, Edition.Name, Environment.OSVersion.Version);
        // Covers both the headers and the body read, because the shared client has no timeout of
        // its own.
        using var cts = new CancellationTokenSource(FeedTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await Http.SendAsync(request, cts.Token);
        response.EnsureSuccessStatusCode();
        return UpdateFeed.Parse(await response.Content.ReadAsStringAsync(cts.Token), url);
    }

    /// <summary>Why the app can't update itself where it's running, or <c>null</c> if it can. The message says what to do about it.</summary>
    public static string? InstallBlocker()
    {
        string? exe = Environment.ProcessPath;
        string? directory = exe is null ? null : Path.GetDirectoryName(exe);
        if (exe is null || directory is null || File.Exists(Path.Combine(directory, "MarkdownReader.dll")))
            // A build that runs from MarkdownReader.dll rather than a single published exe: replacing the exe would do nothing useful.
            return "This copy of the app is a development build, which can't update itself.";

        try
        {
            // Writing and deleting an empty, uniquely named file is the test for whether this
            // folder can be changed; the GUID keeps it clear of real files.
            string probe = Path.Combine(directory, $".update-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return $"The app can't replace itself in \"{directory}\" (no permission to change that folder). "
                + "Download the new version and replace MarkdownReader.exe yourself.";
        }
    }

    /// <summary>Downloads and unpacks the update and checks the signature, all before the running copy is asked to close. Returns the new exe.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo update, IProgress<(long Bytes, long? Total)> progress, CancellationToken cancellationToken)
    {
        // Each download gets its own GUID folder beneath Update, which OnTick deletes as a whole
        // at the next start.
        string folder = Path.Combine(UpdateFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string zip = Path.Combine(folder, "update.zip");

        // Linked to the caller's token, so either the user's cancel or a stall ends the download,
        // and both surface as OperationCanceledException.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        stall.CancelAfter(StallTimeout);
        using (HttpResponseMessage response = await Http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, stall.Token))
        {
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            // A missing length is null, and null compares false here, which leaves the running
            // count below as the only limit.
            if (total > MaxDownload)
                throw new IOException("The download is unexpectedly large.");

            await using Stream source = await response.Content.ReadAsStreamAsync(stall.Token);
            await using FileStream file = File.Create(zip);
            byte[] buffer = new byte[80 * 1024];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
            {
                // Every chunk that arrives restarts the stall timer.
                stall.CancelAfter(StallTimeout);
                received += read;
                // Checked before the chunk is written, so the file never holds more than
                // MaxDownload bytes.
                if (received > MaxDownload)
                    throw new IOException("The download is unexpectedly large.");
                await file.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                // Total stays null when the server sent no length, so progress may arrive with no
                // known size.
                progress.Report((received, total));
            }
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Task.Run moves verifying and unpacking off the calling thread; the read stream is closed
        // before extraction opens the zip again.
        return await Task.Run(() =>
        {
            // Verify comes first, so the package is unpacked only after it has returned.
            using (FileStream stream = File.OpenRead(zip))
                UpdateFeed.Verify(stream, update, "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEk6Lf5xc5SOM8ZNohAO3PzmwkkK156ytRTWQLYQunMLu8yoMfLedcGRgLqJ5WGGEBFbFbzRrQ6I8VBncJnduaTA==");

            string extracted = Path.Combine(folder, "new");
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, extracted);
            string exe = Path.Combine(extracted, ExeName);
            if (!File.Exists(exe))
                throw new InvalidDataException($"The update doesn't contain {ExeName}.");
            return exe;
        }, cancellationToken);
    }

    ///  <summary>
    ///  Closes the documents and, only if they all get saved, hands over to the helper that swaps the folders and starts the
    ///  new version. Returns whether it will.
    ///  </summary>
    public bool InstallAndRestart(string newExe)
    {
        // Taken before CloseAllForUpdate, then handed to the helper to reopen and to FinishUpdate.
        IReadOnlyList<string> documents = _context.OpenDocuments;
        if (!_context.CloseAllForUpdate())
            return false;                   // the document was kept open, so the update waits

        try
        {
            UpdateHelper.Launch(newExe, Environment.ProcessPath!, documents);
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Couldn't start installing the update.\n\n" + ex.Message, Edition.DisplayName,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _context.FinishUpdate(success: false, documents);
            return false;
        }
        // Reached only once PowerShell has started; the script then waits up to two minutes for
        // this process to exit before touching the exe.
        _context.FinishUpdate(success: true, documents);
        return true;
    }
}

/// <summary>The helper that does the swap once this process and its windows are gone.</summary>
internal static class UpdateHelper
{
    /// <summary>
    /// Waits up to 120 seconds for the old process, then moves the target to .bak, using a
    /// timestamped name if the old backup can't be removed. The move is tried up to 21 times, half
    /// a second apart. It copies the new exe in and starts it with the listed documents that still
    /// exist. If the new exe exits nonzero within 8 seconds, or any step throws, it restores the
    /// backup and starts that instead.
    /// </summary>
    private const string Script = """
        param([int]$ProcessId, [string]$Target, [string]$NewExe, [string]$FileList, [string]$Log)
        $ErrorActionPreference = 'Stop'
        function Write-Log([string]$Message) {
            try { Add-Content -LiteralPath $Log -Value ((Get-Date).ToString('u') + ' ' + $Message) } catch { }
        }
        function Start-App([string]$Exe) {
            $files = @()
            if (Test-Path -LiteralPath $FileList) {
                $files = @(Get-Content -LiteralPath $FileList -Encoding UTF8 | Where-Object { $_ -and (Test-Path -LiteralPath $_) })
            }
            if ($files.Count -gt 0) {
                $quoted = @($files | ForEach-Object { '"' + $_ + '"' })
                $p = Start-Process -FilePath $Exe -ArgumentList $quoted -PassThru
            } else {
                $p = Start-Process -FilePath $Exe -PassThru
            }
            $null = $p.Handle   # keeps ExitCode readable after it exits
            return $p
        }
        function Restore-Backup([string]$Backup) {
            if (Test-Path -LiteralPath $Backup) {
                if (Test-Path -LiteralPath $Target) { Remove-Item -LiteralPath $Target -Force }
                Move-Item -LiteralPath $Backup -Destination $Target
            }
        }
        $backup = $Target + '.bak'
        try {
            Write-Log "Updating $Target"
            $old = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
            if ($old -and -not $old.WaitForExit(120000)) { Write-Log 'The app is still running; update abandoned.'; exit 1 }
            if (Test-Path -LiteralPath $backup) {
                # Another copy of the app may still be running from the previous backup.
                try { Remove-Item -LiteralPath $backup -Force }
                catch { $backup = $Target + '.' + (Get-Date).ToString('yyyyMMddHHmmss') + '.bak' }
            }
            # Antivirus scanners can hold the file for a moment after the app exits.
            for ($i = 0; ; $i++) {
                try { Move-Item -LiteralPath $Target -Destination $backup; break }
                catch { if ($i -ge 20) { throw }; Start-Sleep -Milliseconds 500 }
            }
            try { Copy-Item -LiteralPath $NewExe -Destination $Target -Force }
            catch {
                Write-Log "Copying the new version failed: $_"
                Restore-Backup $backup
                $null = Start-App $Target
                exit 1
            }
            $new = Start-App $Target
            if ($new.WaitForExit(8000) -and $new.ExitCode -ne 0) {
                Write-Log "The new version exited with code $($new.ExitCode); restoring the previous version."
                Restore-Backup $backup
                $null = Start-App $Target
                exit 1
            }
            Write-Log 'Updated.'
        } catch {
            Write-Log "Update failed: $_"
            if (-not (Test-Path -LiteralPath $Target)) { try { Restore-Backup $backup } catch { Write-Log "Restoring failed: $_" } }
            if (Test-Path -LiteralPath $Target) { $null = Start-App $Target }
            exit 1
        }
        """;

    public static void Launch(string newExe, string targetExe, IReadOnlyList<string> documents)
    {
        // newExe is <guid>/new/MarkdownReader.exe, so two levels up is that download's GUID
        // folder, where the script and the list are written.
        string folder = Path.GetDirectoryName(Path.GetDirectoryName(newExe))!;
        string script = Path.Combine(folder, "apply-update.ps1");
        string list = Path.Combine(folder, "documents.txt");
        // Written with a UTF-8 byte order mark, which Windows PowerShell needs to read non-ASCII
        // text as UTF-8.
        File.WriteAllText(script, Script, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        File.WriteAllLines(list, documents, new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        var startInfo = new System.Diagnostics.ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetTempPath()   // don't hold up deleting the folder the app ran from
        };
        // ArgumentList quotes each argument for the command line, so paths with spaces need no
        // hand escaping; Bypass lets the newly written script run whatever the execution policy.
        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass",
            "-File", script, "-ProcessId", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "-Target", targetExe, "-NewExe", newExe, "-FileList", list, "-Log", Path.Combine(Updater.LocalFolder, "update.log") })
            startInfo.ArgumentList.Add(argument);
        using System.Diagnostics.Process _ = System.Diagnostics.Process.Start(startInfo)
            ?? throw new IOException("PowerShell didn't start.");
    }
}
