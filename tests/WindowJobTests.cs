/*
 * Drives whole windows through TestApp, which opens documents, fires named window actions and
 * reads MainWindow's fields by name, with App and MainWindow joined as Program.Main joins them.
 * Each test writes its files under a fresh TestHome folder, runs inside Gui.Run, waits on visible
 * outcomes with Gui.Until and closes every window at the end so the next test starts with none.
 * TestApp.Trial comes before commands that need Pro. The last two tests follow what a quit writes
 * to settings and how a separate process reads it back at its start.
 */
using System.Diagnostics;
using Xunit;

namespace MarkdownReader.Tests;

/// <summary>The window's jobs, through App and MainWindow as Program.Main joins them.</summary>
public class WindowJobTests
{
    /// <summary>
    /// Creates any missing parent folder first, so a name such as 'sub/deep.md' works, and returns
    /// the full path.
    /// </summary>
    static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Looked up by the field name '_editor', so a rename in MainWindow shows up only when the
    /// tests run.
    /// </summary>
    static SourceEditor Editor(MainWindow w) => TestApp.Get<SourceEditor>(w, "_editor");

    /// <summary>
    /// The value comes back in JSON form, so the links test below compares it with the quoted
    /// '"B"'.
    /// </summary>
    static async Task<string> PageTextAsync(MainWindow w) => await TestApp.PageAsync(w, "document.getElementById('content').innerText");

    [Fact]
    public void DocumentsOpenFromTheDialogTheCommandLineASecondLaunchAndRecents()
    {
        var folder = TestHome.NewFolder();
        var a = Write(folder, "a.md", "# A\n");
        var b = Write(folder, "b.md", "# B\n");
        var c = Write(folder, "c.md", "# C\n");
        Gui.Run(async () =>
        {
            var w = await TestApp.OpenAsync(a);
            Assert.Equal(a, w.DocumentPath);
            // The open action is answered through the file dialog and must produce a second window
            // for b.
            TestApp.Act(w, "open");
            await TestApp.AnswerFileDialogAsync(b);
            await Gui.Until(() => TestApp.App.Windows.Any(x => x.DocumentPath == b));

            // A second launch hands its file to the running program and leaves.
            var second = Process.Start("dotnet", [typeof(App).Assembly.Location, c])!;
            // The file has to reach a window of this process before the second process is seen to
            // exit, and that process must exit with 0.
            await Gui.Until(() => TestApp.App.Windows.Any(x => x.DocumentPath == c), 30);
            await Gui.Until(() => second.HasExited, 30);
            Assert.Equal(0, second.ExitCode);

            // Recents are newest first: c, b, a, the reverse of the order in which they were
            // opened.
            Assert.Equal([c, b, a], AppSettings.RecentFiles.Take(3));
            // a is already open, so opening it from recents leaves the count at three windows.
            TestApp.Act(w, "open-recent", a);
            Assert.Equal(3, TestApp.App.Windows.Count);
            TestApp.Act(w, "clear-recent");
            Assert.Empty(AppSettings.RecentFiles);
            await TestApp.CloseAllAsync();
        }, 90);
    }

    [Fact]
    public void AFolderShowsItsTreeSearchAndTheOutline()
    {
        var folder = TestHome.NewFolder();
        var a = Write(folder, "a.md", "# Alpha\n\n## Beta\n\nneedle here\n");
        Write(folder, "sub/deep.md", "# Deep\n\nanother needle\n");
        Write(folder, "notes.txt", "needle\n");
        Gui.Run(async () =>
        {
            var w = await TestApp.OpenAsync(a);
            // Two outline entries, one each for '# Alpha' and '## Beta'.
            await Gui.Until(() => TestApp.Get<System.Collections.IList>(w, "_outline").Count == 2);
            TestApp.Act(w, "open-folder");
            await TestApp.AnswerFileDialogAsync(folder);
            await Gui.Until(() => TestApp.Get<string?>(w, "_folder") == folder);
            TestApp.Call(w, "SelectSidebarTab", 1, true);
            await Gui.Until(() => TestApp.Get<System.Collections.IList>(w, "_fileRows").Count == 2);
            TestApp.Get<Gtk.SearchEntry>(w, "_searchBox").SetText("needle");
            TestApp.Call(w, "RunSidebarSearch");
            // Search finds 'needle' only in the two Markdown files, including the one in sub/;
            // notes.txt holds the word too but is not a hit.
            await Gui.Until(() => TestApp.Get<System.Collections.Generic.List<SearchHit>>(w, "_hits").Count == 2);
            Assert.Equal(["a.md", "deep.md"], TestApp.Get<List<SearchHit>>(w, "_hits").Select(h => Path.GetFileName(h.Path)));
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void ModesShowALivePreviewAndChangesOnDiskReload()
    {
        var path = Write(TestHome.NewFolder(), "doc.md", "# Title\n\nFirst.\n");
        Gui.Run(async () =>
        {
            // The trial unlocks split and edit modes, which otherwise stop at the Pro prompt shown
            // in ProCommandsAskForProBeforeTheTrial.
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "mode", "split");
            await Gui.Until(() => TestApp.Get<ViewMode>(w, "_mode") == ViewMode.Split);
            Assert.True(Editor(w).Scroller.GetVisible());
            // Text typed in split mode reaches the rendered page without a save.
            Editor(w).InsertText(Editor(w).TextLength, "\nTyped live.\n");
            await Gui.Until(async () => (await PageTextAsync(w)).Contains("Typed live."));
            TestApp.Act(w, "mode", "edit");
            await Gui.Until(() => !TestApp.Get<WebKit.WebView>(w, "_webView").GetVisible());
            // Saved before the outside write, so the document is clean and takes the disk text
            // without asking.
            TestApp.Act(w, "save");
            TestApp.Act(w, "mode", "read");
            await Gui.Until(() => !Editor(w).Scroller.GetVisible());

            // A clean document takes the new text from disk; a changed one asks first.
            File.WriteAllText(path, "# Title\n\nChanged outside.\n");
            await Gui.Until(() => Editor(w).Text.Contains("Changed outside."), 30);
            await Gui.Until(async () => (await PageTextAsync(w)).Contains("Changed outside."));
            // Inserting one 'x' at offset 0 is enough to count as a change, so the next outside
            // write raises the info bar instead of reloading.
            Editor(w).InsertText(0, "x");
            File.WriteAllText(path, "# Title\n\nAgain.\n");
            await Gui.Until(() => TestApp.Get<Gtk.Revealer>(w, "_infoBar").GetRevealChild(), 30);
            Assert.Equal("This file changed on disk.", TestApp.Get<Gtk.Label>(w, "_infoText").GetLabel());
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void NewDocumentsSaveSaveAsAndTemplates()
    {
        var folder = TestHome.NewFolder();
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var first = await TestApp.OpenAsync(Write(folder, "seed.md", "# Seed\n"));
            TestApp.Act(first, "new");
            // The new action opens a separate window with no path; Single relies on it being the
            // only such window.
            await Gui.Until(() => TestApp.App.Windows.Any(x => x.DocumentPath is null));
            var w = TestApp.App.Windows.Single(x => x.DocumentPath is null);
            Editor(w).InsertText(0, "# Fresh\n");
            TestApp.Act(w, "save");
            // Saving an untitled document goes through the file dialog; once written, the editor
            // is no longer marked modified.
            await TestApp.AnswerFileDialogAsync(Path.Combine(folder, "fresh.md"));
            await Gui.Until(() => File.Exists(Path.Combine(folder, "fresh.md")));
            Assert.Equal("# Fresh\n", File.ReadAllText(Path.Combine(folder, "fresh.md")));
            Assert.False(Editor(w).Modified);

            TestApp.Act(w, "save-as");
            // Answered without an extension, save-as adds '.md': 'copy' becomes copy.md and the
            // window takes the new path.
            await TestApp.AnswerFileDialogAsync(Path.Combine(folder, "copy"));
            await Gui.Until(() => w.DocumentPath == Path.Combine(folder, "copy.md"));
            Assert.True(File.Exists(Path.Combine(folder, "copy.md")));

            TestApp.Act(w, "save-as-template");
            await TestApp.AnswerFileDialogAsync(Path.Combine(Templates.Folder, "Mine.md"));
            // A template saved into Templates.Folder is listed under its name without '.md'.
            await Gui.Until(() => Templates.UserTemplates().Any(t => t.Name == "Mine"));
            var count = TestApp.App.Windows.Count;
            // Template actions take 'file:' plus a path or 'builtin:' plus a name; each opens a
            // new window in call order, so [^2] holds the file template and [^1] the built-in one.
            TestApp.Act(w, "new-from-template", "file:" + Path.Combine(Templates.Folder, "Mine.md"));
            TestApp.Act(w, "new-from-template", "builtin:" + Templates.BuiltIn[0].Name);
            await Gui.Until(() => TestApp.App.Windows.Count == count + 2);
            Assert.Equal("# Fresh\n", Editor(TestApp.App.Windows[^2]).Text);
            // The built-in text goes through Templates.Fill and has CRLF turned into LF before it
            // is compared with the editor.
            Assert.Equal(Templates.Fill(Templates.BuiltIn[0].Content).Replace("\r\n", "\n"), Editor(TestApp.App.Windows[^1]).Text);
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void FindReplaceFormattingTablesUndoAndZoom()
    {
        var path = Write(TestHome.NewFolder(), "doc.md", "cat and cat\n");
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "mode", "edit");
            await Gui.Until(() => TestApp.Get<ViewMode>(w, "_mode") == ViewMode.Edit);
            var editor = Editor(w);
            TestApp.Act(w, "replace");
            await Gui.Until(() => TestApp.Get<Gtk.Revealer>(w, "_findBar").GetRevealChild());
            TestApp.Get<Gtk.SearchEntry>(w, "_findBox").SetText("cat");
            // Setting the find text selects the first of the two matches; find-next and
            // find-previous step to '2 of 2' and back.
            await Gui.Until(() => TestApp.Get<Gtk.Label>(w, "_findCount").GetLabel() == "1 of 2");
            TestApp.Act(w, "find-next");
            Assert.Equal("2 of 2", TestApp.Get<Gtk.Label>(w, "_findCount").GetLabel());
            TestApp.Act(w, "find-previous");
            Assert.Equal("1 of 2", TestApp.Get<Gtk.Label>(w, "_findCount").GetLabel());
            TestApp.Get<Gtk.Entry>(w, "_replaceBox").SetText("dog");
            // ReplaceAll rewrites every match at once: 'cat and cat' becomes 'dog and dog'.
            TestApp.Call(w, "ReplaceAll");
            Assert.Equal("dog and dog\n", editor.Text);
            editor.View.GrabFocus();
            // Chosen from the menu bar, which takes the focus as its menu opens.
            TestApp.Get<Gtk.PopoverMenuBar>(w, "_menuBar").GetFirstChild()!.GrabFocus();
            // One undo brings back both replaced words, so the whole replace is a single undo
            // step, and redo applies it again.
            TestApp.Act(w, "undo");
            Assert.Equal("cat and cat\n", editor.Text);
            TestApp.Act(w, "redo");
            Assert.Equal("dog and dog\n", editor.Text);

            // Selecting 0 to 3 covers the first 'dog'; bold wraps it in '**', and heading-2 then
            // starts the line with '## '.
            editor.Select(0, 3);
            editor.View.GrabFocus();
            TestApp.Act(w, "bold");
            Assert.Equal("**dog** and dog\n", editor.Text);
            TestApp.Act(w, "heading-2");
            Assert.StartsWith("## **dog**", editor.Text);
            editor.SetEmptySelection(editor.TextLength);
            TestApp.Get<MarkdownEditing>(w, "_edit").InsertTable(2, 1);
            editor.SetEmptySelection(editor.Text.IndexOf("Column 1", StringComparison.Ordinal));
            TestApp.Act(w, "table-row-below");
            // One more row added at the 'Column 1' line brings the table to four lines that start
            // with '|'.
            Assert.Equal(4, editor.Text.Split('\n').Count(l => l.StartsWith('|')));

            TestApp.Act(w, "zoom-in");
            // From 1.0, one zoom-in gives 1.1 and zoom-reset returns to 1.0; the 3 is the decimal
            // precision of the comparison.
            Assert.Equal(1.1, TestApp.Get<double>(w, "_zoom"), 3);
            TestApp.Act(w, "zoom-reset");
            Assert.Equal(1.0, TestApp.Get<double>(w, "_zoom"), 3);
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void LinksNavigateWithBackAndForward()
    {
        var folder = TestHome.NewFolder();
        var a = Write(folder, "a.md", "# A\n\nSee [the other](b.md).\n");
        var b = Write(folder, "b.md", "# B\n");
        Gui.Run(async () =>
        {
            var w = await TestApp.OpenAsync(a);
            // Clicking the link inside the page loads b.md in the same window; back and forward
            // then walk that window's history between the two paths.
            await TestApp.PageAsync(w, "document.querySelector('a').click()");
            await Gui.Until(() => w.DocumentPath == b);
            await Gui.Until(async () => await PageTextAsync(w) == "\"B\"");
            TestApp.Act(w, "back");
            await Gui.Until(() => w.DocumentPath == a);
            TestApp.Act(w, "forward");
            await Gui.Until(() => w.DocumentPath == b);
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void PanesSettingsAboutAndTheLicenceWindow()
    {
        var path = Write(TestHome.NewFolder(), "doc.md", "# Doc\n");
        Gui.Run(async () =>
        {
            TestApp.Trial();
            // Starting hidden means the sidebar action below has to show the sidebar.
            AppSettings.SidebarVisible = false;
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "sidebar");
            Assert.True(TestApp.Get<bool>(w, "SidebarShown"));
            // Its content is laid out once the slide ends.
            await Gui.Until(() => TestApp.Get<Gtk.Box>(w, "_sidebar").GetMapped());
            var status = AppSettings.ShowStatusBar;
            TestApp.Act(w, "status-bar");
            // The toggle flips the stored setting and the status bar's visibility together.
            Assert.NotEqual(status, AppSettings.ShowStatusBar);
            Assert.Equal(AppSettings.ShowStatusBar, TestApp.Get<Gtk.Box>(w, "_statusBar").GetVisible());
            var numbers = AppSettings.ShowLineNumbers;
            TestApp.Act(w, "line-numbers");
            Assert.Equal(!numbers, Editor(w).View.GetShowLineNumbers());

            TestApp.Act(w, "settings");
            await Gui.Until(() => w.Window.GetVisibleDialog() is Adw.PreferencesDialog);
            ((Adw.Dialog)w.Window.GetVisibleDialog()!).ForceClose();
            TestApp.Act(w, "about");
            // The About dialog only passes once its version equals the label of the running build.
            await Gui.Until(() => w.Window.GetVisibleDialog() is Adw.AboutDialog about && about.GetVersion() == Updater.VersionLabel(Updater.CurrentVersion));
            ((Adw.Dialog)w.Window.GetVisibleDialog()!).ForceClose();

            // The licence window: a key the service refuses is reported, and nothing unlocks.
            TestApp.Trial(pro: false);
            // The licence server gets a fresh port and MDR_LICENSE_API points at it until the end
            // of the test, where the earlier value is put back.
            var api = $"http://127.0.0.1:{TestHome.FreePort()}/";
            using var server = Stubs.LicenseServer.Start(api);
            Environment.SetEnvironmentVariable("MDR_LICENSE_API", api);
            TestApp.Act(w, "license");
            Adw.Window? license = null;
            await Gui.Until(() => (license = TestApp.Toplevels().OfType<Adw.Window>().FirstOrDefault(x => x.GetVisible())) is not null);
            // LicenseWindow keeps one instance in a static field, read here through reflection to
            // reach its key box and message label.
            var shared = (LicenseWindow)typeof(LicenseWindow).GetField("_shared", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            TestApp.Get<Gtk.Entry>(shared, "_keyBox").SetText("38b1460a-5104-4067-a91d-77b872934d51");
            await TestApp.ClickAsync(license!, "Activate");
            // The refused key shows the not-found message and leaves IsPro false; the trial button
            // in the same window is what sets InTrial.
            await Gui.Until(() => TestApp.Get<Gtk.Label>(shared, "_message").GetLabel() == "This license key was not found.");
            Assert.False(Edition.IsPro);
            await TestApp.ClickAsync(license!, "Start 14-Day Free Trial");
            await Gui.Until(() => Edition.InTrial);
            license!.Close();
            Environment.SetEnvironmentVariable("MDR_LICENSE_API", "http://127.0.0.1:9/");
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void ProCommandsAskForProBeforeTheTrial()
    {
        var path = Write(TestHome.NewFolder(), "doc.md", "# Doc\n");
        Gui.Run(async () =>
        {
            TestApp.Trial(pro: false);
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "mode", "edit");
            // With neither Pro nor a trial, edit mode brings up the 'Markdown Pro' prompt and the
            // window stays in Read mode.
            var prompt = await TestApp.DialogAsync(w);
            Assert.Equal("Markdown Pro", prompt.GetHeading());
            Assert.Equal(ViewMode.Read, TestApp.Get<ViewMode>(w, "_mode"));
            await TestApp.ClickAsync(prompt, "Start 14-Day Free Trial");
            await Gui.Until(() => Edition.InTrial);
            await TestApp.CloseAllAsync();
        });
    }

    [Fact]
    public void ClosingAsksAboutUnsavedChangesAndQuitRecordsTheSession()
    {
        var folder = TestHome.NewFolder();
        var a = Write(folder, "a.md", "# A\n");
        var b = Write(folder, "b.md", "# B\n");
        Gui.Run(async () =>
        {
            TestApp.Trial();
            AppSettings.ReopenDocuments = true;
            var wa = await TestApp.OpenAsync(a);
            var wb = await TestApp.OpenAsync(b);
            Editor(wa).InsertText(0, "changed ");
            TestApp.Act(wa, "close");
            // Closing a changed document asks first, and Cancel keeps its window open.
            var ask = await TestApp.DialogAsync(wa);
            Assert.Equal("Save changes?", ask.GetHeading());
            await TestApp.ClickAsync(ask, "Cancel");
            await Gui.Wait(200);
            Assert.Contains(wa, TestApp.App.Windows);

            // QuitAll asks again about the same changed window; Don't Save closes everything
            // without writing, so a.md still holds '# A\n', and with ReopenDocuments on, both
            // paths are recorded as the session in the order they were opened.
            TestApp.App.QuitAll();
            var again = await TestApp.DialogAsync(wa);
            await TestApp.ClickAsync(again, "Don't Save");
            await Gui.Until(() => TestApp.App.Windows.Count == 0);
            Assert.Equal([a, b], AppSettings.SessionFiles);
            Assert.Equal("# A\n", File.ReadAllText(a));
        });
    }

    [Fact]
    public void TheSessionComesBackAtTheNextStart()
    {
        // Settings are seeded as a quit would leave them: reopening on, one session file and no
        // recents.
        var a = Write(TestHome.NewFolder(), "kept.md", "# Kept\n");
        AppSettings.ReopenDocuments = true;
        AppSettings.SetSessionFiles([a]);
        AppSettings.ClearRecent();
        var settings = Path.Combine(AppSettings.AppDataFolder, "settings.json");
        // The next start is a program of its own, on a session bus of its own.
        using var next = Process.Start("dbus-run-session", ["--", "dotnet", typeof(App).Assembly.Location])!;
        try
        {
            // Polls settings.json for up to 30 seconds until the session path is in the file and
            // is also the first entry of RecentFiles; the search text follows the indented layout
            // of the serialised file.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.ReadAllText(settings).Contains(System.Text.Json.JsonSerializer.Serialize(a)) || !File.ReadAllText(settings).Contains("\"RecentFiles\": [\n    " + System.Text.Json.JsonSerializer.Serialize(a)))
            {
                Assert.True(DateTime.UtcNow < deadline, "The session's document was not reopened.");
                Thread.Sleep(200);
            }
        }
        finally { next.Kill(entireProcessTree: true); }
    }
}
