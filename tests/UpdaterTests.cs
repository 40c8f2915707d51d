/*
 * Checks the update path from feed text to answer: UpdateFeed.Parse reads the JSON release,
 * Updater.CheckAsync fetches the feed at MDR_UPDATE_FEED and weighs it against the running version
 * and the skipped version kept in AppSettings, and Updater.CheckDue decides when an automatic
 * check is due. Settings are shared by the whole process, so each test puts back what it changes.
 */
using Xunit;

namespace MarkdownReader.Tests;

public class UpdaterTests
{
    /// <summary>
    /// Only the version varies between feeds; no x86_64 Arch link is given, which is why ArchX86_64
    /// is expected to be null below.
    /// </summary>
    static string Feed(string version) =>
        "{\"version\": \"" + version + "\", \"notes\": \"Faster.\", \"linux\": {\"deb-amd64\": \"https://example.org/a.deb\", \"deb-arm64\": \"https://example.org/b.deb\", \"aur\": \"markdown-reader\"}}";

    [Fact]
    public void TheFeedIsReadIntoTheReleaseAndADamagedOneRefused()
    {
        var update = UpdateFeed.Parse(Feed("v1.4.2"));
        Assert.Equal(new Version(1, 4, 2, 0), update.Version);
        Assert.Equal("1.4.2", update.VersionText);
        Assert.Equal("Faster.", update.Notes);
        Assert.Equal(new Uri("https://example.org/b.deb"), update.DebArm64);
        Assert.Null(update.ArchX86_64);
        Assert.Equal("markdown-reader", update.AurPackage);
        Assert.Throws<FormatException>(() => UpdateFeed.Parse("{\"version\": "));
        Assert.Throws<FormatException>(() => UpdateFeed.Parse("{\"notes\": \"no version\"}"));
        Assert.EndsWith(".deb", Updater.DownloadFor(update));
        Assert.Equal("1.4", Updater.VersionLabel(new Version(1, 4, 0, 0)));
        Assert.Equal("1.4.2", Updater.VersionLabel(new Version(1, 4, 2, 0)));
    }

    [Fact]
    public void ChecksAnswerNewerSameSkippedAndFailedFromTheServedFeed()
    {
        var folder = TestHome.NewFolder();
        var prefix = $"http://127.0.0.1:{TestHome.FreePort()}/";
        Environment.SetEnvironmentVariable("MDR_UPDATE_FEED", prefix + "feed.json");
        using var server = Stubs.UpdateFeedServer.Start(prefix, folder);
        AppSettings.SkippedUpdateVersion = "";
        Gui.Run(async () =>
        {
            var window = Gtk.Window.New();
            window.Present();
            var updater = new Updater();
            var current = Updater.CurrentVersion;

            // Each check reads the feed file as it stands, so rewriting the file between calls
            // changes the answer.
            File.WriteAllText(Path.Combine(folder, "feed.json"), Feed(Updater.VersionLabel(current)));
            Assert.Equal(UpdateCheck.UpToDate, await updater.CheckAsync(window));
            Assert.NotNull(AppSettings.LastUpdateCheck);

            var newer = $"{current.Major}.{current.Minor + 1}";
            File.WriteAllText(Path.Combine(folder, "feed.json"), Feed(newer));
            Assert.Equal(UpdateCheck.Offered, await updater.CheckAsync(window));
            AppSettings.SkippedUpdateVersion = newer;
            // A skipped version is answered as Skipped only when no window is passed; with a
            // window the same version is still offered.
            Assert.Equal(UpdateCheck.Skipped, await updater.CheckAsync(null));
            Assert.Equal(UpdateCheck.Offered, await updater.CheckAsync(window));

            File.WriteAllText(Path.Combine(folder, "feed.json"), "<html>not a feed</html>");
            Assert.Equal(UpdateCheck.Failed, await updater.CheckAsync(window));
            File.Delete(Path.Combine(folder, "feed.json"));
            Assert.Equal(UpdateCheck.Failed, await updater.CheckAsync(null));
            window.Destroy();
        });
        AppSettings.SkippedUpdateVersion = "";
    }

    [Fact]
    public void AutomaticChecksFollowTheSwitchAndTheDailyInterval()
    {
        // One fixed 'now' keeps the offsets exact: a last check 23 hours ago is not due, 25 hours
        // ago is, and a time 5 hours ahead of now also counts as due.
        var now = DateTimeOffset.UtcNow;
        AppSettings.AutoCheckUpdates = true;
        AppSettings.LastUpdateCheck = null;
        Assert.True(Updater.CheckDue(now));
        AppSettings.LastUpdateCheck = now.AddHours(-23);
        Assert.False(Updater.CheckDue(now));
        AppSettings.LastUpdateCheck = now.AddHours(-25);
        Assert.True(Updater.CheckDue(now));
        AppSettings.LastUpdateCheck = now.AddHours(5);
        Assert.True(Updater.CheckDue(now));
        AppSettings.AutoCheckUpdates = false;
        Assert.False(Updater.CheckDue(now));
        AppSettings.AutoCheckUpdates = true;
    }
}
