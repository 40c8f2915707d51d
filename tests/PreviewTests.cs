/*
 * Opens a Markdown file in a real window on the GTK thread and checks both what the preview page
 * renders and the functions the page exposes to the window. The outline and word count are read
 * from the window's private fields, and they arrive later as page messages, so each check polls.
 * The other checks run scripts in the preview, with results returned as JSON. The last step ticks
 * a task in the page and waits for the change to reach the source file.
 */
using System.Text.Json;
using Xunit;

namespace MarkdownReader.Tests;

public class PreviewTests
{
    /// <summary>
    /// Three headings, two tasks, a two-row table and two images, the second given as a bracketed
    /// path holding a space.
    /// </summary>
    const string Doc = "# Notes\n\nSome **bold** text.\n\n## Tasks\n\n- [x] Write\n- [ ] Review\n\n## Table\n\n| Name | Qty |\n| ---- | --- |\n| Pens | 3 |\n\n![chart](chart.png)\n\n![copy](<chart copy.png>)\n";

    [Fact]
    public void TheDocumentIsRenderedAndThePageAnswersTheWindow()
    {
        var folder = TestHome.NewFolder();
        var path = Path.Combine(folder, "notes.md");
        File.WriteAllText(path, Doc);
        File.WriteAllBytes(Path.Combine(folder, "chart.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4z8AARAAI/gH/xp559wAAAABJRU5ErkJggg=="));
        // The same image under a name with a space, for the bracketed path.
        File.Copy(Path.Combine(folder, "chart.png"), Path.Combine(folder, "chart copy.png"));
        Gui.Run(async () =>
        {
            var w = await TestApp.OpenAsync(path);
            // The outline and the stats arrive as page messages.
            await Gui.Until(() => TestApp.Get<System.Collections.IList>(w, "_outline").Count == 3);
            Assert.Equal(["Notes", "Tasks", "Table"], TestApp.Get<System.Collections.IList>(w, "_outline").Cast<object>().Select(o => (string)o.GetType().GetProperty("Text")!.GetValue(o)!));
            await Gui.Until(() => TestApp.Get<Gtk.Label>(w, "_statsLabel").GetLabel().Length > 0);
            Assert.Equal("12 words", TestApp.Get<Gtk.Label>(w, "_statsLabel").GetLabel());

            // The image sources are cut to 22 characters, exactly "data:image/png;base64,", which
            // shows that local images are inlined as data URLs.
            var shape = JsonDocument.Parse(await TestApp.PageAsync(w, "({ids: [...document.querySelectorAll('h1,h2')].map(h => h.id), boxes: [...document.querySelectorAll('input[type=checkbox]')].map(b => [b.checked, b.disabled]), cells: [...document.querySelectorAll('td')].map(c => c.textContent), imgs: [...document.images].map(i => i.src.slice(0, 22))})")).RootElement;
            Assert.Equal("[\"notes\",\"tasks\",\"table\"]", shape.GetProperty("ids").GetRawText());
            // Task boxes follow their [x] state and are left enabled, which the click later in
            // this test relies on.
            Assert.Equal("[[true,false],[false,false]]", shape.GetProperty("boxes").GetRawText());
            Assert.Equal("[\"Pens\",\"3\"]", shape.GetProperty("cells").GetRawText());
            // A path in angle brackets may hold a space.
            Assert.Equal("[\"data:image/png;base64,\",\"data:image/png;base64,\"]", shape.GetProperty("imgs").GetRawText());

            // Find counts, steps and clears.
            Assert.Equal("[1,2]", await TestApp.PageAsync(w, "window.mdFind('e', 0).length && window.mdFind('ta', 0)"));
            // The find results read as [current match, match count]: stepping forward on "ta"
            // moves from the first of two matches to the second.
            Assert.Equal("[2,2]", await TestApp.PageAsync(w, "window.mdFind('ta', 1)"));
            Assert.Equal("[2,2]", await TestApp.PageAsync(w, "window.mdFindState()"));
            await TestApp.PageAsync(w, "window.mdFindClear()");
            // Clearing the search removes every mark element used to highlight matches.
            Assert.Equal("0", await TestApp.PageAsync(w, "document.querySelectorAll('mark').length"));

            // Content and selection HTML.
            var html = JsonSerializer.Deserialize<string>(await TestApp.PageAsync(w, "window.mdContentHTML()"))!;
            Assert.Contains("<h2 id=\"tasks\">Tasks</h2>", html);
            Assert.Equal("\"<strong>bold</strong>\"", await TestApp.PageAsync(w, "(function(){var r=document.createRange();r.selectNode(document.querySelector('strong'));getSelection().removeAllRanges();getSelection().addRange(r);return window.mdSelectionHTML();})()"));

            // Scroll to a heading, then tick the second task from the page: the source follows.
            Assert.Equal("true", await TestApp.PageAsync(w, "window.mdScrollToHeading('table')"));
            // An unknown heading id returns false.
            Assert.Equal("false", await TestApp.PageAsync(w, "window.mdScrollToHeading('nowhere')"));
            await TestApp.PageAsync(w, "document.querySelectorAll('input[type=checkbox]')[1].click()");
            // Ticking the second box in the page writes "- [x] Review" back into the file on disk.
            await Gui.Until(() => File.ReadAllText(path).Contains("- [x] Review"));
            await TestApp.CloseAllAsync();
        });
    }
}
