using System.Runtime.InteropServices;

namespace MarkdownReader;

/// <summary>What an update check came to.</summary>
internal enum UpdateCheck { Busy, Failed, UpToDate, Skipped, Offered }

/// <summary>
/// Checks the update feed a little after start-up and then daily, and from Help ▸ Check for Updates.
/// A newer version is offered with its notes and the download for this machine's package kind,
/// which opens in the browser; on Linux the package manager installs it.
/// </summary>
internal sealed class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>The first tick comes 15 seconds after start-up, then hourly.</summary>
    private readonly UiTimer _first;
    private readonly UiTimer _hourly;
    private bool _checking;

    public Updater()
    {
        _hourly = new UiTimer(TimeSpan.FromHours(1), OnTick, repeat: true);
        _first = new UiTimer(TimeSpan.FromSeconds(15), () => { OnTick(); _hourly.Start(); });
        _first.Start();
    }

    /// <summary>The version of this build.</summary>
    public static Version CurrentVersion => UpdateFeed.Normalize(typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0));

    /// <summary>A short label: "1.4", "1.4.2" or "1.4.2.1".</summary>
    public static string VersionLabel(Version version) =>
        version.ToString(version.Revision > 0 ? 4 : version.Build > 0 ? 3 : 2);

    /// <summary>An automatic check is due: the switch is on and a day has passed since the last successful check
    /// (a last check in the future, as after the clock is set back, counts as due).</summary>
    public static bool CheckDue(DateTimeOffset now) =>
        AppSettings.AutoCheckUpdates && !(AppSettings.LastUpdateCheck is { } last && last <= now && now - last < CheckInterval);

    private void OnTick()
    {
        if (CheckDue(DateTimeOffset.UtcNow)) _ = CheckAsync(null);
    }

    /// <summary>
    /// A check: <paramref name="owner"/> is the window of a check asked for from the menu, which
    /// always answers (up to date, the offer, or that the check failed); null for the automatic one,
    /// which speaks only to offer a version that was not skipped.
    /// </summary>
    public async Task<UpdateCheck> CheckAsync(Gtk.Window? owner)
    {
        if (_checking) return UpdateCheck.Busy;
        _checking = true;
        try
        {
            LinuxUpdateInfo update;
            try
            {
                using var response = await Http.GetAsync(UpdateFeed.FeedUrl);
                response.EnsureSuccessStatusCode();
                update = UpdateFeed.Parse(await response.Content.ReadAsStringAsync());
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or FormatException or IOException)
            {
                if (owner != null)
                    _ = Dialogs.InfoAsync(owner, "Couldn't check for updates",
                        "Check your internet connection and try again.\n\n" + (ex is OperationCanceledException ? "The server didn't answer in time." : ex.Message));
                return UpdateCheck.Failed;
            }
            // Recorded only after a successful fetch, so a failed one is tried again at the next tick.
            AppSettings.LastUpdateCheck = DateTimeOffset.UtcNow;

            if (!UpdateFeed.IsNewer(update.Version, CurrentVersion))
            {
                if (owner != null)
                    _ = Dialogs.InfoAsync(owner, "You're up to date",
                        $"{Edition.DisplayName} {VersionLabel(CurrentVersion)} is the latest version.");
                return UpdateCheck.UpToDate;
            }
            // A skipped version is only hidden from the automatic check; asking from the menu still offers it.
            if (owner == null && AppSettings.SkippedUpdateVersion == update.VersionText)
                return UpdateCheck.Skipped;

            var parent = owner ?? (Gio.Application.GetDefault() as Gtk.Application)?.GetActiveWindow();
            if (parent is null) return UpdateCheck.Skipped;   // no window to offer it in; the next check will
            _ = OfferAsync(parent, update);
            return UpdateCheck.Offered;
        }
        finally { _checking = false; }
    }

    private static async Task OfferAsync(Gtk.Window parent, LinuxUpdateInfo update)
    {
        var link = DownloadFor(update);
        var notes = update.Notes.Trim().Length > 0 ? update.Notes.Trim() + "\n\n" : "";
        var answer = await Dialogs.ChooseAsync(parent, $"{Edition.DisplayName} {update.VersionText} is available",
            $"{notes}You have version {VersionLabel(CurrentVersion)}. "
            + "Download the new package and install it with your package manager.",
            [("skip", "Skip This Version"), (Dialogs.Cancel, "Later"), ("download", "Download")], suggested: "download");
        if (answer == "skip") AppSettings.SkippedUpdateVersion = update.VersionText;
        else if (answer == "download") Xdg.Open(link);
    }

    /// <summary>The download for this machine: the Arch package (or the AUR page) on Arch Linux, else the .deb for
    /// this processor; the product page when the release has none.</summary>
    public static string DownloadFor(LinuxUpdateInfo update)
    {
        Uri? link;
        if (File.Exists("/etc/arch-release"))
            link = update.ArchX86_64 ?? (update.AurPackage is { Length: > 0 } aur ? new Uri("https://aur.archlinux.org/packages/" + Uri.EscapeDataString(aur)) : null);
        else
            link = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? update.DebArm64 : update.DebAmd64;
        return (link ?? new Uri(Edition.LearnMoreUrl)).AbsoluteUri;
    }
}
