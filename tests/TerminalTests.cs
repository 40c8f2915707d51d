/*
 * Runs two window tests on the GTK thread: the built-in terminal, and authorship tracking of an
 * agent's write and a user's edit. The terminal test types into a live shell session and reads
 * xterm's buffer through the terminal's web view. The authorship test starts an executable script
 * from the agent catalogue's install path, then checks the sidecar file and the preview's author
 * marks.
 */
using System.Text;
using Xunit;

namespace MarkdownReader.Tests;

public class TerminalTests
{
    [Fact]
    public void TheTerminalRunsAShellInTheDocumentsFolder()
    {
        var folder = TestHome.NewFolder();
        var path = Path.Combine(folder, "notes.md");
        File.WriteAllText(path, "# Notes\n");
        Gui.Run(async () =>
        {
            // A fresh trial makes the window run as Pro before it opens.
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "terminal");
            // The terminal page must report ready before a shell session exists to write to.
            await Gui.Until(() => TestApp.Get<bool>(w, "_termReady"));
            await Gui.Until(() => TestApp.Get<PtySession?>(w, "_termSession") is not null);
            var term = TestApp.Get<WebKit.WebView>(w, "_termView");
            // Rebuilds the screen from the terminal buffer: a wrapped line continues its row, and
            // every other line starts on a new line.
            async Task<string> Screen() => (await term.EvaluateJavascriptAsync(
                "(function(){var b=term.buffer.active,s='';for(var i=0;i<b.length;i++){var l=b.getLine(i);s+=(l.isWrapped?'':'\\n')+l.translateToString(true);}return s;})()")).ToString() ?? "";
            // The escape sequence ESC ] 0 ; … BEL sets the terminal title to "busy", and echoing
            // pwd shows which folder the shell started in.
            TestApp.Get<PtySession>(w, "_termSession").Write(Encoding.UTF8.GetBytes("printf '\\033]0;busy\\007'; echo \"here: $(pwd)\"\n"));
            await Gui.Until(async () => (await Screen()).Contains("here: " + folder));
            // The title label follows the title the shell sets.
            await Gui.Until(() => TestApp.Get<Gtk.Label>(w, "_termTitleLabel").GetLabel() == "busy");
            await TestApp.CloseAllAsync();
        });
    }
}

/// <summary>
/// Records who wrote each line, shows it in the preview and clears it, driving an agent run and a
/// user edit through one window.
/// </summary>
public class AuthorshipWindowTests
{
    [Fact]
    public void AnAgentsWriteAndTheUsersEditAreRecordedShownAndCleared()
    {
        var folder = TestHome.NewFolder();
        var path = Path.Combine(folder, "notes.md");
        File.WriteAllText(path, "# Notes\n");
        // A stand-in agent at one of the catalogue's install paths: it appends a line, then keeps running.
        var agent = Path.Combine(Xdg.Home, ".local", "bin", "claude");
        Directory.CreateDirectory(Path.GetDirectoryName(agent)!);
        // The script appends one line to notes.md and then sleeps, so the agent is still running
        // while the test checks its write.
        File.WriteAllText(agent, "#!/bin/sh\nprintf '\\nWritten by the agent\\n' >> notes.md\nsleep 30\n");
        // The bits 111 101 101 are mode 0755, which makes the script executable.
        File.SetUnixFileMode(agent, (UnixFileMode)0b111_101_101);
        Gui.Run(async () =>
        {
            TestApp.Trial();
            AppSettings.TrackAuthorship = true;
            AppSettings.ShowAuthorship = true;
            var w = await TestApp.OpenAsync(path);
            // Detection has to finish before RunCurrentAgent has an agent to start.
            await (Task)TestApp.Call(w, "DetectAgentsAsync", true)!;
            TestApp.Call(w, "RunCurrentAgent");
            // The editor takes up the change the agent wrote to disk.
            await Gui.Until(() => TestApp.Get<SourceEditor>(w, "_editor").Text.Contains("Written by the agent"));

            // The user's edit, saved.
            var editor = TestApp.Get<SourceEditor>(w, "_editor");
            editor.InsertText(editor.TextLength, "\nWritten by me\n");
            TestApp.Act(w, "save");
            var sidecar = Authorship.SidecarPath(path);
            // The sidecar is written when the file is saved; polling for "human" waits for the
            // user's edit to appear in it.
            await Gui.Until(() => File.Exists(sidecar) && File.ReadAllText(sidecar).Contains("human"));
            var file = AuthorshipFile.Read(sidecar);
            var lines = file.Lines.Select(l => l.AuthorId).ToList();
            // The text is "# Notes", "", the agent's line, "", the user's line, so the agent's
            // line is index 2 and the user's is index 4.
            Assert.Equal("claude", lines[2]);
            Assert.True(Authorship.IsHuman(lines[4]!));

            // Shown in the preview as the writers' colours.
            await Gui.Until(async () => await TestApp.PageAsync(w, "document.querySelectorAll('.md-author-ai').length") == "1");
            await Gui.Until(async () => await TestApp.PageAsync(w, "document.querySelectorAll('.md-author-human').length") == "1");

            // Cleared from the tracker the window holds.
            TestApp.Get<AuthorshipTracker>(w, "_authorship").Clear(File.ReadAllText(path));
            Assert.False(File.Exists(sidecar));
            // Ends the terminal session that holds the still-sleeping agent, before the windows
            // close.
            TestApp.Call(w, "EndTerminalSession");
            await TestApp.CloseAllAsync();
        });
    }
}
