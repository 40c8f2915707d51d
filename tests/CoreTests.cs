/*
 * Unit tests for the non-GUI parts: the trial countdown and its stored start time, HTML rewriting
 * for email and Word, building MIME messages, per-line authorship with its sidecar file, folder
 * walking and search, persisted settings, a pseudoterminal session, and agent and shell lookup.
 * Each class drives one component through its static or constructed API. Tests that touch disk get
 * a fresh folder from TestHome.NewFolder, so files don't collide between cases.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace MarkdownReader.Tests;

public class TrialTests
{
    /// <summary>
    /// The start instant the trial cases measure from; the trial file test writes it with a +2h
    /// offset and expects the same instant back.
    /// </summary>
    static readonly DateTimeOffset Start = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ClockRunsFourteenDaysRoundingUpAndRefusesABackwardsClock()
    {
        // With no recorded start, the clock reports not started rather than active or expired.
        Assert.Equal(TrialStatus.NotStarted, TrialClock.Status(null, Start));
        Assert.Equal(new TrialStatus(TrialPhase.Active, 14), TrialClock.Status(Start, Start));
        // At 13 days and 6 hours in, 18 hours remain, which rounds up to one whole day left. At
        // exactly 14 days the trial is expired.
        Assert.Equal(new TrialStatus(TrialPhase.Active, 1), TrialClock.Status(Start, Start.AddDays(13).AddHours(6)));
        Assert.Equal(TrialStatus.Expired, TrialClock.Status(Start, Start.AddDays(14)));
        // A current time one minute before the start counts as expired, so setting the clock back
        // doesn't extend the trial.
        Assert.Equal(TrialStatus.Expired, TrialClock.Status(Start, Start.AddMinutes(-1)));
        Assert.Equal("Trial · 1 day left", new TrialStatus(TrialPhase.Active, 1).Label);
    }

    [Fact]
    public void TrialFileKeepsTheStartPrivatelyAndReadsDamageAsNone()
    {
        // The sub folder doesn't exist yet, so Write has to create the parent directory. Read
        // before any write returns null.
        var path = Path.Combine(TestHome.NewFolder(), "sub", "trial");
        var file = new TrialFile(path);
        Assert.Null(file.Read());
        file.Write(Start.ToOffset(TimeSpan.FromHours(2)));
        // DateTimeOffset equality compares instants, so this checks that the instant survives the
        // round trip, not the +2h offset it was written with.
        Assert.Equal(Start, file.Read());
        // The file must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(path));
        // Unparseable content reads as null, the same as a missing file.
        File.WriteAllText(path, "not a date");
        Assert.Null(file.Read());
    }
}

public class ExportHtmlTests
{
    [Fact]
    public void SimplifyTurnsCheckboxesAndMetadataIntoText()
    {
        // Metadata arrives as a definition list of div-wrapped dt/dd pairs. Simplify flattens it
        // into one paragraph with bold "Name: " labels and br breaks, and keeps inline markup
        // inside the values.
        var html = "<dl class=\"doc-meta\"><div><dt>Author</dt><dd><em>Ann</em></dd></div><div><dt>Date</dt><dd>May</dd></div></dl>"
                 + "<ul><li><input type=\"checkbox\" checked disabled> done</li><li><input type=\"checkbox\" disabled> todo</li></ul>";
        var simple = ExportHtml.Simplify(html);
        Assert.Contains("<p class=\"doc-meta\"><strong>Author: </strong><em>Ann</em><br><strong>Date: </strong>May</p>", simple);
        // Disabled checkboxes, checked and unchecked, become ballot-box characters in front of the
        // item text.
        Assert.Contains("☑ done", simple);
        Assert.Contains("☐ todo", simple);
        Assert.DoesNotContain("<input", simple);
    }

    [Fact]
    public void EmailBodyCarriesImagesAsCidPartsAndInlineStyles()
    {
        // Three bytes are enough, since only the data URL is parsed, not the image itself.
        var png = Convert.ToBase64String([1, 2, 3]);
        // Only the image data URL is pulled out as a part; the text/plain data URL stays in the
        // markup as it was.
        var (doc, images) = ExportHtml.ForEmail($"<h1>T</h1><p><img src=\"data:image/png;base64,{png}\"><img src=\"data:text/plain,x\"></p>");
        var image = Assert.Single(images);
        Assert.Equal("image/png", image.MimeType);
        Assert.Equal(new byte[] { 1, 2, 3 }, image.Data);
        // The img now points at the extracted part through cid: followed by its content id.
        Assert.Contains($"src=\"cid:{image.ContentId}\"", doc);
        Assert.Contains("src=\"data:text/plain,x\"", doc);
        // Headings are given inline style attributes, checked here on the h1's font size.
        Assert.Contains("<h1 style=\"font-size:20pt", doc);
        Assert.StartsWith("<!DOCTYPE html>", doc);
    }

    [Fact]
    public void WordHtmlDropsTheTrailingCodeNewlineAndStylesCode()
    {
        // The final newline inside the code block is dropped, so the styled pre ends at "b". Table
        // header cells get an inline bold style.
        var word = ExportHtml.ForWord("<pre><code>a\nb\n</code></pre><table><tr><th>H</th></tr></table>");
        Assert.Contains("<pre style=\"font-family:Consolas;\"><code style=\"font-family:Consolas;\">a\nb</code></pre>", word);
        Assert.Contains("<th style=\"font-weight:bold;\">", word);
        // ParseDataUrl returns null both for undecodable base64 and for URLs that are not data
        // URLs.
        Assert.Null(ExportHtml.ParseDataUrl("data:image/png;base64,@@@"));
        Assert.Null(ExportHtml.ParseDataUrl("http://x/y.png"));
    }
}

public class EmlMessageTests
{
    /// <summary>
    /// Finds the first part whose Content-Type starts with the given type, skips to the blank line
    /// that ends its headers, and cuts the body at the next "--". It then joins the base64 lines
    /// and decodes them as UTF-8. This works because the base64 alphabet has no '-', so the first
    /// "--" is the boundary.
    /// </summary>
    static string Part(string eml, string type)
    {
        var at = eml.IndexOf("Content-Type: " + type, StringComparison.Ordinal);
        var body = eml[(eml.IndexOf("\r\n\r\n", at, StringComparison.Ordinal) + 4)..];
        return Encoding.UTF8.GetString(Convert.FromBase64String(body[..body.IndexOf("--", StringComparison.Ordinal)].Replace("\r\n", "")));
    }

    [Fact]
    public void FormattedMessageNestsImagesInARelatedPart()
    {
        // An inline JPEG with a content id. The message should name its file from the id's part
        // before the dot, with a .jpg extension.
        var images = new List<ExportHtml.InlineImage> { new("image1.abc@markdown-reader", "image/jpeg", [9, 9]) };
        var eml = EmlMessage.Formatted("Notes", "<p>Hi</p>", images, "line1\r\nline2\n");
        Assert.StartsWith("X-Unsent: 1\r\nSubject: Notes\r\n", eml);
        Assert.Contains("multipart/related", eml);
        Assert.Contains("Content-ID: <image1.abc@markdown-reader>", eml);
        Assert.Contains("filename=\"image1.jpg\"", eml);
        // The plain-text body's mixed line endings come out normalized to CRLF.
        Assert.Equal("line1\r\nline2\r\n", Part(eml, "text/plain"));
        Assert.Equal("<p>Hi</p>", Part(eml, "text/html"));
    }

    [Fact]
    public void AttachmentAndHeadersAreEncodedForMail()
    {
        // The filename has both a non-ASCII letter and a double quote.
        var eml = EmlMessage.WithAttachment("Plan", "See attached.", "ré\"port.pdf", "application/pdf", [1]);
        Assert.Contains("multipart/mixed", eml);
        // The double quote is replaced by an apostrophe before the name is written as a UTF-8
        // base64 encoded-word.
        Assert.Contains("name=\"=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("ré'port.pdf")) + "?=\"", eml);
        // Line breaks in a header value become spaces, and pure ASCII text is left unencoded.
        Assert.Equal("Plain text", EmlMessage.EncodeHeader("Plain\ntext"));
        // Forty 'é' are 80 UTF-8 bytes. One encoded-word may be at most 75 characters, which
        // leaves 60 base64 characters (45 bytes), so the header folds into two words joined by
        // CRLF and a space.
        var long_ = EmlMessage.EncodeHeader(new string('é', 40));
        var words = long_.Split("\r\n ");
        Assert.Equal(2, words.Length);
        Assert.All(words, w => Assert.True(w.Length <= 75));
        // w[10..^2] strips the "=?UTF-8?B?" prefix and the "?=" suffix. Decoding each word alone
        // and concatenating only gives back the text if no two-byte character was split across
        // words.
        Assert.Equal(new string('é', 40), string.Concat(words.Select(w => Encoding.UTF8.GetString(Convert.FromBase64String(w[10..^2])))));
    }
}

public class AuthorshipTests
{
    static readonly Author Me = Authorship.Human("ann", "Ann");
    static readonly AgentDefinition Agent = AgentCatalog.BuiltIn;
    /// <summary>
    /// Half a second past the minute; the page data is expected to show this time without the
    /// fraction.
    /// </summary>
    static readonly DateTimeOffset T = new(2026, 5, 1, 10, 0, 0, 500, TimeSpan.Zero);

    [Fact]
    public void EditsAreAttributedToWhoeverMadeThemAndKeptInTheSidecar()
    {
        var path = Path.Combine(TestHome.NewFolder(), "doc.md");
        var tracker = AuthorshipTracker.ForNewDocument(path, [Me, Authorship.Agent(Agent)]);
        // Record returns true when the text differs from what it last saw, and false for the same
        // text again.
        Assert.True(tracker.Record("a\nb\n", Me, T));
        Assert.False(tracker.Record("a\nb\n", Me, T));
        // Inserting a line as the agent attributes only that new line to the agent; the two
        // existing lines keep their first author. The sidecar file exists once edits have been
        // recorded.
        Assert.True(tracker.Record("a\nagent line\nb\n", Authorship.Agent(Agent), T.AddMinutes(1)));
        Assert.True(File.Exists(tracker.SidecarPath));

        // Previewing unchanged text yields attribution for the current lines. PageData serializes
        // it as JSON, with a "lines" array holding author id "a" and time "t" for each line.
        var lines = JsonDocument.Parse(tracker.PageData(tracker.Preview("a\nagent line\nb\n", Me, T), true, Me)).RootElement.GetProperty("lines");
        Assert.Equal([Me.Id, Agent.Id, Me.Id], lines.EnumerateArray().Select(l => l.GetProperty("a").GetString()).Take(3));
        // Times come out as UTC ISO-8601 to the second.
        Assert.Equal("2026-05-01T10:00:00Z", lines[0].GetProperty("t").GetString());

        // Reopened after an outside edit: the saved lines keep their authors, the new one is external.
        var reopened = AuthorshipTracker.Open(path, "a\nagent line\nb\noutside\n", T.AddHours(1), [Me]);
        // Open matches the saved lines against the text on disk, so the unmatched "outside" line
        // gets the external author id.
        var again = JsonDocument.Parse(reopened.PageData(reopened.Preview("a\nagent line\nb\noutside\n", Me, T), true, Me)).RootElement;
        Assert.Equal(Agent.Id, again.GetProperty("lines")[1].GetProperty("a").GetString());
        Assert.Equal(Authorship.ExternalId, again.GetProperty("lines")[3].GetProperty("a").GetString());

        // Clear deletes the sidecar file and drops all attribution.
        reopened.Clear("a\n");
        Assert.False(File.Exists(reopened.SidecarPath));
        Assert.False(reopened.HasAuthors);
    }

    [Fact]
    public void ADamagedSidecarStartsUnattributedAndWritable()
    {
        var path = Path.Combine(TestHome.NewFolder(), "doc.md");
        // The sidecar path sits in its own directory, which must exist before the broken file can
        // be written.
        Directory.CreateDirectory(Path.GetDirectoryName(Authorship.SidecarPath(path))!);
        File.WriteAllText(Authorship.SidecarPath(path), "{ not json");
        // Opening over unreadable JSON starts with no authors instead of throwing.
        var tracker = AuthorshipTracker.Open(path, "x\n", T, [Me]);
        Assert.False(tracker.HasAuthors);
        // The next recorded edit rewrites the sidecar as valid JSON, so reading it back reports
        // Ok.
        Assert.True(tracker.Record("x\ny\n", Me, T));
        Assert.Equal(AuthorshipFile.Status.Ok, AuthorshipFile.Read(tracker.SidecarPath).Status);
    }

    [Fact]
    public void LineMatchingKeepsMovedAroundLinesAndTheRunningAgentIsFound()
    {
        // MatchLines maps each entry of the new sequence to its index in the old one, or -1 if it
        // is new. A replaced middle line gets -1, a removed line leaves a gap in the indices, and
        // a line inserted in front is -1 while the rest map back.
        Assert.Equal([0, -1, 2], Authorship.MatchLines([1, 2, 3], [1, 9, 3]));
        Assert.Equal([0, 2], Authorship.MatchLines([1, 2, 3], [1, 3]));
        Assert.Equal([-1, 0, 1], Authorship.MatchLines([1, 2], [7, 1, 2]));
        // Processes are given as argument lists. The agent is recognized from the executable's
        // file name even behind a full path, and unrelated processes are ignored.
        Assert.Same(Agent, Authorship.RunningAgent([Agent], [["/usr/bin/sudo"], ["/home/a/.local/bin/claude", "--x"]]));
        Assert.Null(Authorship.RunningAgent([Agent], [["vim", "notes.md"]]));
    }
}

public class FolderScanTests
{
    [Fact]
    public void WalkSkipsHiddenAndDependencyFoldersInSortedOrder()
    {
        var root = TestHome.NewFolder();
        // The hidden file, the .git and node_modules folders and the .txt file are all expected to
        // be left out.
        foreach (var f in new[] { "b.md", "A.markdown", "c.txt", ".hidden.md", "sub/x.md", ".git/y.md", "node_modules/z.md" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, f))!);
            File.WriteAllText(Path.Combine(root, f), "x");
        }
        var found = FolderScan.MarkdownFiles(root, CancellationToken.None).Select(p => Path.GetRelativePath(root, p));
        // The result comes back sorted as relative paths and includes the file in the ordinary
        // subfolder.
        Assert.Equal(["A.markdown", "b.md", "sub/x.md"], found);
    }

    [Fact]
    public void SearchFindsEachMatchingLineWithASnippet()
    {
        var file = Path.Combine(TestHome.NewFolder(), "n.md");
        // The last line is over 400 characters, with the match in the middle.
        File.WriteAllLines(file, ["nothing", "the Needle here", "", new string('x', 200) + "needle" + new string('y', 200)]);
        var hits = FolderScan.Search([file], "needle", CancellationToken.None);
        // Matching ignores case, and hit line numbers count from zero.
        Assert.Equal([1, 3], hits.Select(h => h.Line));
        // A short line is returned whole as its snippet.
        Assert.Equal("the Needle here", hits[0].Snippet);
        // A long line is cut around the match, with an ellipsis on each side.
        Assert.StartsWith("…", hits[1].Snippet);
        Assert.EndsWith("…", hits[1].Snippet);
        // IsInside compares whole path segments, so a sibling folder sharing a name prefix is
        // outside. A trailing separator on the folder is accepted.
        Assert.False(FolderScan.IsInside("/tmp/notes2/a.md", "/tmp/notes"));
        Assert.True(FolderScan.IsInside("/tmp/notes/a.md", "/tmp/notes/"));
    }

    [Fact]
    public void OutlineEntriesMapToTheNthHeadingWithTheirText()
    {
        var lines = FolderScan.OutlineSourceLines(["Intro", "Intro", "Next"], [(0, "# Intro"), (4, "## [Intro](a.md)"), (9, "# Next")]);
        Assert.Equal([0, 4, 9], lines);
    }
}

public class AppSettingsTests
{
    [Fact]
    public void PreferencesAreWrittenToTheSettingsFileAndRecentFilesStayUnique()
    {
        var changed = 0;
        Action count = () => changed++;
        AppSettings.Changed += count;
        try
        {
            // Changing a preference raises Changed exactly once.
            AppSettings.ShowLineNumbers = !AppSettings.ShowLineNumbers;
            Assert.Equal(1, changed);
            AppSettings.AddRecent("/tmp/one.md");
            AppSettings.AddRecent("/tmp/two.md");
            // Recent files don't raise Changed. Re-adding a path moves it to the front instead of
            // adding a duplicate.
            AppSettings.AddRecent("/tmp/one.md");
            Assert.Equal(1, changed);
        }
        finally { AppSettings.Changed -= count; }
        // Flush runs before settings.json is read, so the file holds the latest values.
        AppSettings.Flush();
        var json = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppSettings.AppDataFolder, "settings.json"))).RootElement;
        Assert.Equal(AppSettings.ShowLineNumbers, json.GetProperty("ShowLineNumbers").GetBoolean());
        Assert.Equal(["/tmp/one.md", "/tmp/two.md"], AppSettings.RecentFiles.Take(2));
        AppSettings.ClearRecent();
        Assert.Empty(AppSettings.RecentFiles);
    }
}

public class PtySessionTests
{
    [Fact]
    public void ARealCommandRunsInThePseudoterminalInTheFolderGiven()
    {
        var folder = TestHome.NewFolder();
        var output = new StringBuilder();
        var ended = new ManualResetEventSlim();
        // Environment builds the child's NAME=VALUE list from the given variables, adding TERM and
        // LANG and dropping DESKTOP_STARTUP_ID.
        var env = PtySession.Environment(new Dictionary<string, string> { ["PATH"] = "/usr/bin:/bin", ["DESKTOP_STARTUP_ID"] = "x" });
        Assert.Contains("TERM=xterm-256color", env);
        Assert.Contains("LANG=C.UTF-8", env);
        Assert.DoesNotContain(env, e => e.StartsWith("DESKTOP_STARTUP_ID"));

        // The shell reads one line, echoes it with its working directory, then prints the terminal
        // size. The session is started at 100 columns by 30 rows, and stty size prints rows first,
        // so the output is "30 100".
        using var pty = PtySession.Start("/bin/sh", ["sh", "-c", "read line; echo \"got $line in $(pwd)\"; stty size"], folder, env, 100, 30);
        // Output arrives on another thread, so the builder is locked for each append and for the
        // final reads.
        pty.Output += bytes => { lock (output) output.Append(Encoding.UTF8.GetString(bytes)); };
        pty.Ended += ended.Set;
        pty.Run();
        pty.Write("hello\n"u8.ToArray());
        // The child exits after its commands and Ended sets the event. On timeout, whatever output
        // was collected becomes the failure message.
        Assert.True(ended.Wait(TimeSpan.FromSeconds(10)), output.ToString());
        lock (output)
        {
            Assert.Contains($"got hello in {folder}", output.ToString());
            Assert.Contains("30 100", output.ToString());
        }
    }
}

public class ShellTests
{
    /// <summary>
    /// One argument contains a space, to exercise shell quoting.
    /// </summary>
    static readonly AgentDefinition Agent = AgentCatalog.BuiltIn with { Args = ["--model", "a b"] };

    [Fact]
    public void AgentIsFoundOnThePathOrAtAnInstallPathAndGivenACommandLine()
    {
        // Locate takes a PATH lookup, a file-exists check and the home folder.
        var onPath = AgentLocator.Locate(Agent, cmd => cmd == "claude", _ => false, "/home/u")!;
        Assert.Equal(new AgentLocation("claude", OnPath: true), onPath);
        // A command found on PATH is used by its bare name, and only the argument that needs it is
        // single-quoted.
        Assert.Equal("claude --model 'a b'", AgentLocator.CommandLine(Agent, onPath));

        var installed = AgentLocator.Locate(Agent, _ => false, p => p == "/home/u/.claude/local/claude", "/home/u")!;
        Assert.Equal(new AgentLocation("/home/u/.claude/local/claude"), installed);
        // A command found at an install path is used by its full path, single-quoted.
        Assert.Equal("'/home/u/.claude/local/claude' --model 'a b'", AgentLocator.CommandLine(Agent, installed));
        Assert.Null(AgentLocator.Locate(Agent, _ => false, _ => false, "/home/u"));
        // A command name containing a shell metacharacter is refused even when the PATH lookup
        // would succeed.
        Assert.Null(AgentLocator.Locate(Agent with { Command = "x;rm" }, _ => true, _ => false, "/home/u"));
    }

    [Fact]
    public void ShellIsChosenOnlyFromAnAbsoluteExecutablePath()
    {
        // The login shell is used only when it is an absolute path that passes the check. A bare
        // name falls back to /bin/bash here, and when the check fails for everything the result is
        // /bin/sh.
        Assert.Equal("/usr/bin/zsh", PosixShell.Choose("/usr/bin/zsh", _ => true));
        Assert.Equal("/bin/bash", PosixShell.Choose("zsh", _ => true));
        Assert.Equal("/bin/sh", PosixShell.Choose("/usr/bin/zsh", _ => false));
        // A single quote inside the path is written as close quote, escaped quote, reopen quote.
        Assert.Equal("cd 'it'\\''s'", PosixShell.ChangeDirectory("it's"));
        // The home folder becomes ~ and the overlong middle is replaced by an ellipsis, keeping
        // the last two folders.
        Assert.Equal("~/…/Docs/Notes", PosixShell.AbbreviatePath("/home/u/x/" + new string('a', 70) + "/Docs/Notes", "/home/u"));
    }
}
