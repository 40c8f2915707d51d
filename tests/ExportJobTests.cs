/*
 * End-to-end export tests. Each writes a small Markdown report and a PNG it links into a fresh
 * folder, opens it in the app with the trial active, runs an export action and answers its save
 * dialog. Results are checked from outside the app: PDF text through pdftotext, HTML as text, Word
 * through the Open XML SDK, and email as .eml files in the cache folder. Every test ends by
 * closing all windows.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using Xunit;

namespace MarkdownReader.Tests;

public class ExportJobTests
{
    /// <summary>
    /// Holds every block kind the checks look for: a title heading, bold text, a table row, a code
    /// line, and an image referring to chart.png beside the file.
    /// </summary>
    const string Doc = "# Quarterly Notes\n\nIntro with **bold**.\n\n## Figures\n\n| Item | Qty |\n| ---- | --- |\n| Pens | 3 |\n\n```\nlet x = 1;\n```\n\n![chart](chart.png)\n";

    static string NewDoc()
    {
        var folder = TestHome.NewFolder();
        // Writes a PNG beside the document so the image reference resolves and can be compared
        // byte for byte after the Word export.
        File.WriteAllBytes(Path.Combine(folder, "chart.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4z8AARAAI/gH/xp559wAAAABJRU5ErkJggg=="));
        var path = Path.Combine(folder, "report.md");
        File.WriteAllText(path, Doc);
        return path;
    }

    static string PdfText(string pdf)
    {
        // -layout keeps the page layout and "-" sends the text to standard output; pages come out
        // separated by form feeds.
        var run = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        return text;
    }

    /// <summary>Runs an export command from the window, answering its save dialog with <paramref name="target"/>.</summary>
    static async Task ExportAsync(MainWindow w, string action, string target)
    {
        TestApp.Act(w, action);
        await TestApp.AnswerFileDialogAsync(target);
        // Done only when the target file exists and the window's private _exporting flag is false
        // again.
        await Gui.Until(() => File.Exists(target) && !TestApp.Get<bool>(w, "_exporting"), 60);
    }

    [Fact]
    public void PdfAndBrandedPdfExportsWriteTheDocumentsPages()
    {
        var path = NewDoc();
        var dir = Path.GetDirectoryName(path)!;
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            await ExportAsync(w, "export-pdf", Path.Combine(dir, "plain.pdf"));
            var text = PdfText(Path.Combine(dir, "plain.pdf"));
            Assert.Contains("Quarterly Notes", text);
            Assert.Contains("Pens", text);
            Assert.Contains("let x = 1;", text);

            // Brand settings are global, and the branded export reads them when it runs.
            AppSettings.BrandOrganization = "Acme Corp";
            AppSettings.BrandFooter = "Confidential";
            AppSettings.BrandCoverPage = true;
            AppSettings.BrandHeader = true;
            AppSettings.BrandPageNumbers = true;
            await ExportAsync(w, "export-branded-pdf", Path.Combine(dir, "branded.pdf"));
            var pages = PdfText(Path.Combine(dir, "branded.pdf")).Split('\f');
            Assert.Contains("Quarterly Notes", pages[0]);
            Assert.Contains("Acme Corp", pages[0]);
            // The cover page carries the title and organization but no page number. Numbering
            // starts on the second PDF page with "Page 1 of".
            Assert.DoesNotContain("Page 1 of", pages[0]);
            Assert.Contains("Acme Corp", pages[1]);
            Assert.Contains("Confidential", pages[1]);
            Assert.Contains("Page 1 of", pages[1]);
            await TestApp.CloseAllAsync();
        }, 120);
    }

    [Fact]
    public void HtmlAndWordExportsHoldTheContent()
    {
        var path = NewDoc();
        var dir = Path.GetDirectoryName(path)!;
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            await ExportAsync(w, "export-html", Path.Combine(dir, "page.html"));
            var html = File.ReadAllText(Path.Combine(dir, "page.html"));
            Assert.Contains("<title>Quarterly Notes</title>", html);
            Assert.Contains("<td>Pens</td>", html);
            // The page carries its stylesheet and inlines the picture as a base64 data URL.
            Assert.Contains(".markdown-body", html);
            Assert.Contains("src=\"data:image/png;base64,", html);

            await ExportAsync(w, "export-word", Path.Combine(dir, "doc.docx"));
            using var docx = WordprocessingDocument.Open(Path.Combine(dir, "doc.docx"), false);
            var body = docx.MainDocumentPart!.Document!.Body!.InnerText;
            Assert.Contains("Quarterly Notes", body);
            Assert.Contains("Pens", body);
            Assert.Contains("let x = 1;", body);
            // The package's title property comes from the document's first heading.
            Assert.Equal("Quarterly Notes", docx.PackageProperties.Title);
            // The picture is embedded: a drawing refers to an image part holding the PNG's bytes.
            var image = docx.MainDocumentPart.ImageParts.Single();
            using var bytes = new MemoryStream();
            image.GetStream().CopyTo(bytes);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "chart.png")), bytes.ToArray());
            // The Blip's embed id must equal the relationship id of that single image part.
            Assert.Equal(docx.MainDocumentPart.GetIdOfPart(image), docx.MainDocumentPart.Document.Body!.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Single().Embed!.Value);
            await TestApp.CloseAllAsync();
        }, 120);
    }

    [Fact]
    public void EmailsAreWrittenAsMessagesAndTheMissingMailAppIsReported()
    {
        var path = NewDoc();
        // Email exports are written as .eml files into this cache subfolder.
        var mail = Path.Combine(Xdg.CacheFolder, "email");
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "email-formatted");
            var dialog = await TestApp.DialogAsync(w);
            // When no mail app is available a dialog says so, but the message file has already
            // been written.
            Assert.StartsWith("No email app", dialog.GetHeading());
            var eml = File.ReadAllText(Directory.GetFiles(mail, "*.eml").Single());
            Assert.Contains("Subject: Quarterly Notes", eml);
            Assert.Contains("multipart/related", eml);
            dialog.Close();
            await Gui.Until(() => !TestApp.Get<bool>(w, "_exporting"));

            // Older messages are removed so that the single .eml found next is the PDF one.
            foreach (var f in Directory.GetFiles(mail, "*.eml")) File.Delete(f);
            TestApp.Act(w, "email-pdf");
            (await TestApp.DialogAsync(w)).Close();
            var attached = File.ReadAllText(Directory.GetFiles(mail, "*.eml").Single());
            // The PDF is attached under the document's name, with .md replaced by .pdf.
            Assert.Contains("Content-Type: application/pdf; name=\"report.pdf\"", attached);
            await TestApp.CloseAllAsync();
        }, 120);
    }

    [Fact]
    public void AnExportThatCannotBeWrittenIsReportedAndPrintShowsItsDialog()
    {
        var path = NewDoc();
        Gui.Run(async () =>
        {
            TestApp.Trial();
            var w = await TestApp.OpenAsync(path);
            TestApp.Act(w, "export-html");
            await TestApp.AnswerFileDialogAsync("/usr/share/dotnet/page.html");   // a read-only mount in the test root
            var dialog = await TestApp.DialogAsync(w);
            Assert.Equal("Couldn't export \"page.html\".", dialog.GetHeading());
            dialog.Close();

            // Print runs its dialog modally; it is cancelled from inside.
            var shown = false;
            // Polls the top-level windows every 300 ms. Returning true keeps the timer running
            // until the print dialog appears; after cancelling it, returning false stops the
            // timer.
            GLib.Functions.TimeoutAdd(0, 300, () =>
            {
                var print = TestApp.Toplevels().OfType<Gtk.PrintUnixDialog>().FirstOrDefault();
                if (print is null) return true;
                shown = true;
                print.Response((int)Gtk.ResponseType.Cancel);
                return false;
            });
            // The timer is added first so that it can fire while the modal print dialog is open.
            TestApp.Act(w, "print");
            await Gui.Until(() => shown);
            await TestApp.CloseAllAsync();
        }, 120);
    }
}
