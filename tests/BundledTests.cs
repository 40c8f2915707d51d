/*
 * Checks that the bundled user guide opens in a window tied to the shared bundled-document
 * instance, exists on disk as a read-only file, and scrolls to the requested heading; then checks
 * that the pro tour is written out with its image folder beside it.
 */
using Xunit;

namespace MarkdownReader.Tests;

public class BundledTests
{
    [Fact]
    public void TheGuideOpensReadOnlyAtTheAgentsHeading()
    {
        Gui.Run(async () =>
        {
            TestApp.App.OpenGuide("terminal-and-ai-agents");
            await Gui.Until(() => TestApp.App.Windows.Count > 0);
            var w = TestApp.App.Windows[^1];
            Assert.Same(BundledDocument.UserGuide, w.Bundled);
            Assert.True(File.Exists(BundledDocument.UserGuide.FilePath));
            Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(BundledDocument.UserGuide.FilePath) & FileAttributes.ReadOnly);
            // Polls a page script until the heading with that id exists, the page has scrolled,
            // and the heading's top lies between five pixels above the viewport and half its
            // height.
            await Gui.Until(async () => await TestApp.PageAsync(w,
                "(function(){var h=document.getElementById('terminal-and-ai-agents');return !!h&&scrollY>0&&h.getBoundingClientRect().top>=-5&&h.getBoundingClientRect().top<innerHeight/2;})()") == "true");
            Assert.StartsWith("Markdown Reader User Guide (read-only)", TestApp.Get<Adw.WindowTitle>(w, "_title").GetTitle());

            // The tour's images come along beside it.
            TestApp.App.OpenProTour();
            await Gui.Until(() => TestApp.App.Windows.Any(x => x.Bundled == BundledDocument.ProTour));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(BundledDocument.ProTour.FilePath)!, "pro-tour", "agents.png")));
            await TestApp.CloseAllAsync();
        });
    }
}
