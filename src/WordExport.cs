/*
 * Turns preview HTML into a Word file. It creates a package at the path with an empty body, fills
 * the body from the HTML that ExportHtml.ForWord prepares, then sets the document title and saves.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlToOpenXml;

namespace MarkdownReader;

/// <summary>Writes the preview's HTML as a Word document.</summary>
internal static class WordExport
{
    public static async Task WriteAsync(string html, string title, string path)
    {
        using var document = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        MainDocumentPart main = document.AddMainDocumentPart();
        main.Document = new Document(new Body());

        // Images become external links rather than embedded copies, and pre blocks become tables.
        var converter = new HtmlConverter(main)
        {
            ImageProcessing = ImageProcessingMode.LinkExternal,
            SupportsHeadingNumbering = false,
            RenderPreAsTable = true
        };
        await converter.ParseBody(ExportHtml.ForWord(html));
        document.PackageProperties.Title = title;
        main.Document.Save();
    }
}
