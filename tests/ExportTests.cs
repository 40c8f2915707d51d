/*
 * Tests the PDF branding stamp and the Word export by writing real files and reading them back.
 * For PDFs, three helpers cooperate: BlankPdf writes a page-only input, PageTexts pulls each
 * page's text through the external pdftotext tool, and HasImage checks a page's resources for an
 * image. The Word test builds HTML with linked and inline images, exports it, and inspects the
 * resulting package through the Open XML SDK.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace MarkdownReader.Tests;

public class ExportTests
{
    /// <summary>A 2×1 red PNG.</summary>
    static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAABCAIAAAB7QOjdAAAADUlEQVR4nGP4z8AARAAI/gH/xp559wAAAABJRU5ErkJggg==");

    /// <summary>
    /// Writes a PDF of empty pages into a fresh folder and returns its path, so each stamp test
    /// starts from known pages carrying no text or images.
    /// </summary>
    static string BlankPdf(int pages)
    {
        var path = Path.Combine(TestHome.NewFolder(), "in.pdf");
        using var doc = new PdfDocument();
        for (var i = 0; i < pages; i++) doc.AddPage();
        doc.Save(path);
        return path;
    }

    static string[] PageTexts(string pdf)
    {
        // pdftotext writes to standard output when given "-", and "-layout" keeps each page's
        // lines together. The output is read to the end before waiting, so a full pipe cannot
        // stall the child process.
        var run = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        // pdftotext ends each page with a form feed, so index i is page i's text; a last, empty
        // element can follow the final page.
        return text.Split('\f');
    }

    static bool HasImage(string pdf, int page)
    {
        // Import mode opens the file only to read its objects, which is all the image check needs.
        using var doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
        // A page that draws no external objects has no /XObject dictionary, so null here means no
        // image.
        var xobjects = doc.Pages[page].Resources.Elements.GetDictionary("/XObject");
        // Entries are usually indirect references, so each one is resolved before its /Subtype is
        // read.
        return xobjects is not null && xobjects.Elements.Values.Any(v =>
            (v is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : v) is PdfDictionary d && d.Elements.GetName("/Subtype") == "/Image");
    }

    [Fact]
    public void BrandingIsStampedOnEachPageBehindTheCoverEachOnItsSwitch()
    {
        var folder = TestHome.NewFolder();
        var logo = Path.Combine(folder, "logo.png");
        File.WriteAllBytes(logo, Png);
        var output = Path.Combine(folder, "out.pdf");
        // With the cover switch on, the first of the three pages stays bare and numbering counts
        // only the two pages behind it, so pages 1 and 2 read "Page 1 of 2" and "Page 2 of 2".
        BrandedPdf.Stamp(BlankPdf(3), output, new PdfBrand("Acme Corp", logo, "#C01C28", "Quarterly Report", "Confidential", CoverPage: true, Header: true, PageNumbers: true));
        var pages = PageTexts(output);
        Assert.DoesNotContain("Acme", pages[0]);
        Assert.False(HasImage(output, 0));
        foreach (var (page, number) in new[] { (1, 1), (2, 2) })
        {
            Assert.Contains("Acme Corp", pages[page]);
            Assert.Contains("Quarterly Report", pages[page]);
            Assert.Contains("Confidential", pages[page]);
            Assert.Contains($"Page {number} of 2", pages[page]);
            Assert.True(HasImage(output, page));
        }
        // The brand's title also becomes the PDF's document title.
        using (var doc = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            Assert.Equal("Quarterly Report", doc.Info.Title);

        var plain = Path.Combine(folder, "plain.pdf");
        // With every switch off and an empty title, the first page gets neither the brand name, a
        // page number nor the logo, while the footer text still appears.
        BrandedPdf.Stamp(BlankPdf(2), plain, new PdfBrand("Acme Corp", logo, "#C01C28", "", "Footer only", CoverPage: false, Header: false, PageNumbers: false));
        var plainPages = PageTexts(plain);
        Assert.DoesNotContain("Acme", plainPages[0]);
        Assert.DoesNotContain("Page", plainPages[0]);
        Assert.Contains("Footer only", plainPages[1]);
        Assert.False(HasImage(plain, 0));
    }

    [Fact]
    public void ALogoThatCannotBeReadGivesAHeaderWithoutAnImage()
    {
        var folder = TestHome.NewFolder();
        var logo = Path.Combine(folder, "logo.svg");
        File.WriteAllText(logo, "<svg xmlns='http://www.w3.org/2000/svg'/>");
        var output = Path.Combine(folder, "out.pdf");
        // An SVG that cannot be drawn and a colour of "bad" must not stop the stamp: the name and
        // numbering still appear, only the image is dropped. With a single page, the cover switch
        // still leaves that page stamped as "Page 1 of 1".
        BrandedPdf.Stamp(BlankPdf(1), output, new PdfBrand("Acme Corp", logo, "bad", "", "", CoverPage: true, Header: true, PageNumbers: true));
        Assert.False(HasImage(output, 0));
        Assert.Contains("Acme Corp", PageTexts(output)[0]);
        Assert.Contains("Page 1 of 1", PageTexts(output)[0]);
    }

    [Fact]
    public async Task WordExportWritesHeadingsListsTablesCodeImageLinksAndPictures()
    {
        var path = Path.Combine(TestHome.NewFolder(), "doc.docx");
        // A PNG header of 1248×624 px, wider than the text, and a JPEG whose frame header follows another segment.
        var wide = Png.ToArray();
        (wide[18], wide[19], wide[22], wide[23]) = (0x04, 0xE0, 0x02, 0x70);
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00, 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x03, 0x00, 0x05, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9];
        await WordExport.WriteAsync($"""
            <h1 id="t">Title</h1><p>Some <strong>bold</strong> and <a href="https://example.org/x">a link</a>.</p>
            <ul><li>one</li><li>two<ol><li>nested</li></ol></li></ul>
            <table><thead><tr><th>Name</th><th>Qty</th></tr></thead><tbody><tr><td>Pens</td><td>3</td></tr></tbody></table>
            <pre><code>var x = 1;
            return x;
            </code></pre>
            <blockquote><p>Quoted</p></blockquote>
            <p><img src="file:///home/u/pics/chart.png" alt="Chart"></p>
            <p><img src="data:image/png;base64,{Convert.ToBase64String(wide)}" alt="Wide"><img src="data:image/jpeg;base64,{Convert.ToBase64String(jpeg)}" alt="Photo"></p>
            """, "Doc title", path);

        using var doc = WordprocessingDocument.Open(path, false);
        Assert.Equal("Doc title", doc.PackageProperties.Title);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var paragraphs = body.Elements<Paragraph>().ToList();
        var heading = paragraphs.First(p => p.InnerText == "Title");
        Assert.Equal("Heading1", heading.ParagraphProperties!.ParagraphStyleId!.Val!.Value);
        // List items come out as plain paragraphs whose text carries the marker, a bullet for
        // unordered lists and "1." for the nested ordered list.
        Assert.Contains(paragraphs, p => p.InnerText == "• one");
        Assert.Contains(paragraphs, p => p.InnerText == "1. nested");
        Assert.Contains(paragraphs, p => p.InnerText == "Quoted");
        Assert.Contains(body.Descendants<Run>(), r => r.InnerText == "bold" && r.RunProperties?.Bold is not null);

        var tables = body.Elements<Table>().ToList();
        // Cells come out in document order, header row first.
        Assert.Equal(["Name", "Qty", "Pens", "3"], tables[0].Descendants<TableCell>().Select(c => c.InnerText));
        // A code block becomes a table of one cell. Its line breaks carry no text, so the two
        // lines join in InnerText.
        Assert.Equal("var x = 1;return x;", tables[1].InnerText);
        Assert.Single(tables[1].Descendants<TableCell>());
        Assert.Equal("Consolas", tables[1].Descendants<RunFonts>().First().Ascii!.Value);

        // A hyperlink holds only a relationship id, so its target is looked up in the part's
        // hyperlink relationships.
        var links = body.Descendants<Hyperlink>().Select(h => (h.InnerText, doc.MainDocumentPart.HyperlinkRelationships.Single(r => r.Id == h.Id).Uri.ToString())).ToList();
        Assert.Contains(("a link", "https://example.org/x"), links);
        // A file URL image is not embedded; it becomes a link whose text is the alt text in
        // brackets.
        Assert.Contains(("[Chart]", "file:///home/u/pics/chart.png"), links);

        // Data images are embedded at their pixel size (9525 EMU a pixel), capped to the 6.5-inch text width.
        var pictures = body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>()
            .Select(i => (i.DocProperties!.Description!.Value, i.Extent!.Cx!.Value, i.Extent.Cy!.Value)).ToList();
        // The wide image is 1248 px, so 1248 × 9525 = 11887200 EMU exceeds 6.5 × 914400 = 5943600
        // and is capped there; its height keeps the 2:1 ratio, 5943600 / 2 = 2971800. The JPEG is
        // small, so it keeps 5 × 9525 by 3 × 9525.
        Assert.Equal([("Wide", 5943600L, 2971800L), ("Photo", 5 * 9525L, 3 * 9525L)], pictures);
        // Only the two data images get image parts, since the file image became a link.
        Assert.Equal(2, doc.MainDocumentPart.ImageParts.Count());
    }
}
