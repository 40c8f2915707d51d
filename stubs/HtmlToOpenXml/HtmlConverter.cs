// STAND-IN for the unserved HtmlToOpenXml.dll package: a small HTML to WordprocessingML converter
// with just the members the program calls, on AngleSharp and DocumentFormat.OpenXml. It writes
// headings, paragraphs, bold/italic/strike/code/links, lists, block quotes, code blocks (as a
// one-cell table when RenderPreAsTable is set), tables, rules and images: a data: image (PNG, JPEG,
// GIF) is embedded as an inline picture whatever the mode, an image with an address is linked.
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;

namespace HtmlToOpenXml;

public enum ImageProcessingMode { Embed, LinkExternal }

public sealed class HtmlConverter(MainDocumentPart mainPart)
{
    private const string Mono = "Consolas";
    private const long EmuPerPixel = 9525;                 // at 96 dpi
    private const long TextWidthEmu = 9360L * 635;         // Word's default page: Letter, 1-inch margins
    private uint _pictures;

    public ImageProcessingMode ImageProcessing { get; set; } = ImageProcessingMode.Embed;

    /// <summary>When set, headings keep a numbering style; otherwise they are plain heading paragraphs.</summary>
    public bool SupportsHeadingNumbering { get; set; } = true;

    /// <summary>Code blocks as a one-cell bordered table rather than plain paragraphs.</summary>
    public bool RenderPreAsTable { get; set; }

    /// <summary>Converts the HTML fragment and appends it to the document's body.</summary>
    public Task ParseBody(string html)
    {
        var document = new HtmlParser().ParseDocument("<!DOCTYPE html><html><body>" + html + "</body></html>");
        EnsureHeadingStyles();
        var body = mainPart.Document!.Body ??= new Body();
        foreach (var block in Blocks(document.Body!, new Format(), 0))
            body.Append(block);
        // All the work here runs synchronously and a completed task is returned, while
        // HtmlToOpenXml's ParseBody is asynchronous and can await the download of remote images.
        return Task.CompletedTask;
    }

    /// <summary>Inline formatting carried down the tree.</summary>
    private sealed record Format(bool Bold = false, bool Italic = false, bool Strike = false, bool Code = false, string? Link = null);

    // ---- blocks -------------------------------------------------------------------------------

    private IEnumerable<OpenXmlElement> Blocks(INode parent, Format format, int indent)
    {
        var inline = new List<INode>();
        foreach (var node in parent.ChildNodes)
        {
            if (node is IElement e && IsBlock(e))
            {
                if (inline.Count > 0) { if (Paragraph(inline, format, indent) is { } p) yield return p; inline.Clear(); }
                foreach (var block in Block(e, format, indent)) yield return block;
            }
            else inline.Add(node);
        }
        if (inline.Count > 0 && Paragraph(inline, format, indent) is { } last) yield return last;
    }

    private static bool IsBlock(IElement e) => e.LocalName is "p" or "div" or "section" or "h1" or "h2" or "h3" or "h4" or "h5" or "h6"
        or "ul" or "ol" or "li" or "blockquote" or "pre" or "table" or "hr" or "dl" or "dt" or "dd" or "figure" or "header" or "footer";

    private IEnumerable<OpenXmlElement> Block(IElement e, Format format, int indent)
    {
        switch (e.LocalName)
        {
            case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                var heading = Paragraph(e.ChildNodes, format with { Bold = true }, indent) ?? new Paragraph();
                heading.ParagraphProperties ??= new ParagraphProperties();
                heading.ParagraphProperties.ParagraphStyleId = new ParagraphStyleId { Val = "Heading" + e.LocalName[1] };
                if (!SupportsHeadingNumbering) heading.ParagraphProperties.NumberingProperties = null;
                yield return heading;
                break;
            case "ul" or "ol":
                var number = e.GetAttribute("start") is { } start && int.TryParse(start, out var n) ? n : 1;
                foreach (var item in e.Children.Where(c => c.LocalName == "li"))
                {
                    // Each item's number or bullet is written as literal text at the start of its
                    // first paragraph, with a hanging indent, whereas HtmlToOpenXml builds Word
                    // list numbering definitions for ul and ol.
                    var marker = e.LocalName == "ol" ? $"{number++}. " : "• ";
                    var first = true;
                    foreach (var block in Blocks(item, format, indent + 1))
                    {
                        if (first && block is Paragraph p)
                        {
                            p.InsertAfter(new Run(new Text(marker) { Space = SpaceProcessingModeValues.Preserve }), p.ParagraphProperties);
                            p.ParagraphProperties!.Indentation = new Indentation { Left = Twips(indent + 1), Hanging = "284" };
                            first = false;
                        }
                        yield return block;
                    }
                }
                break;
            case "blockquote":
                foreach (var block in Blocks(e, format with { Italic = true }, indent + 1))
                {
                    if (block is Paragraph p)
                        p.ParagraphProperties!.ParagraphBorders = new ParagraphBorders(
                            new LeftBorder { Val = BorderValues.Single, Size = 12, Space = 8, Color = "D1D9E0" });
                    yield return block;
                }
                break;
            case "pre":
                yield return CodeBlock(e.TextContent.TrimEnd('\n'), indent);
                break;
            case "table":
                yield return Table(e, format);
                yield return new Paragraph();
                break;
            case "hr":
                yield return new Paragraph(new ParagraphProperties(new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Space = 1, Color = "D1D9E0" })));
                break;
            default:
                foreach (var block in Blocks(e, format, indent)) yield return block;
                break;
        }
    }

    private static string Twips(int indent) => (indent * 360).ToString(System.Globalization.CultureInfo.InvariantCulture);

    private Paragraph? Paragraph(IEnumerable<INode> nodes, Format format, int indent)
    {
        var runs = nodes.SelectMany(n => Inline(n, format)).ToList();
        if (runs.Count == 0) return null;
        // A paragraph of nothing but whitespace between blocks is dropped.
        if (runs.All(r => r is Run run && run.InnerText.Trim().Length == 0 && !run.Elements().Any(x => x is Break or Drawing))) return null;
        var paragraph = new Paragraph(new ParagraphProperties());
        if (indent > 0) paragraph.ParagraphProperties!.Indentation = new Indentation { Left = Twips(indent) };
        paragraph.Append(runs);
        return paragraph;
    }

    private Table CodeBlock(string code, int indent)
    {
        var lines = code.Split('\n');
        var paragraph = new Paragraph(new ParagraphProperties(new SpacingBetweenLines { After = "0" }));
        for (var i = 0; i < lines.Length; i++)
        {
            var run = new Run(MakeRunProperties(new Format(Code: true)), new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            if (i < lines.Length - 1) run.Append(new Break());
            paragraph.Append(run);
        }
        if (!RenderPreAsTable) return new Table(new TableRow(new TableCell(paragraph)));
        var border = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4, Color = "D1D9E0" }, new BottomBorder { Val = BorderValues.Single, Size = 4, Color = "D1D9E0" },
            new LeftBorder { Val = BorderValues.Single, Size = 4, Color = "D1D9E0" }, new RightBorder { Val = BorderValues.Single, Size = 4, Color = "D1D9E0" });
        var cell = new TableCell(new TableCellProperties(new Shading { Val = ShadingPatternValues.Clear, Fill = "F6F8FA" }), paragraph);
        return new Table(new TableProperties(border, new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
            new TableIndentation { Width = indent * 360, Type = TableWidthUnitValues.Dxa }), new TableRow(cell));
    }

    private Table Table(IElement table, Format format)
    {
        var borders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 4 }, new BottomBorder { Val = BorderValues.Single, Size = 4 },
            new LeftBorder { Val = BorderValues.Single, Size = 4 }, new RightBorder { Val = BorderValues.Single, Size = 4 },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 }, new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });
        var result = new Table(new TableProperties(borders));
        foreach (var row in table.QuerySelectorAll("tr"))
        {
            var tableRow = new TableRow();
            // colspan and rowspan are not read, so each td or th makes exactly one cell, whereas
            // HtmlToOpenXml merges the spanned cells in the Word table.
            foreach (var cell in row.Children.Where(c => c.LocalName is "td" or "th"))
            {
                var cellFormat = cell.LocalName == "th" ? format with { Bold = true } : format;
                var blocks = Blocks(cell, cellFormat, 0).ToList();
                if (blocks.Count == 0) blocks.Add(new Paragraph());
                tableRow.Append(new TableCell(blocks));
            }
            result.Append(tableRow);
        }
        return result;
    }

    // ---- inline -------------------------------------------------------------------------------

    private IEnumerable<OpenXmlElement> Inline(INode node, Format format)
    {
        if (node is IText text)
        {
            var value = System.Text.RegularExpressions.Regex.Replace(text.Data, @"\s+", " ");
            if (value.Length > 0) yield return Linked(new Run(MakeRunProperties(format), new Text(value) { Space = SpaceProcessingModeValues.Preserve }), format);
            yield break;
        }
        if (node is not IElement e) yield break;
        var inner = e.LocalName switch
        {
            "strong" or "b" => format with { Bold = true },
            "em" or "i" => format with { Italic = true },
            "del" or "s" or "strike" => format with { Strike = true },
            "code" or "kbd" or "samp" => format with { Code = true },
            "a" when e.GetAttribute("href") is { Length: > 0 } href && !href.StartsWith('#') => format with { Link = href },
            _ => format,
        };
        switch (e.LocalName)
        {
            case "br":
                yield return new Run(new Break());
                break;
            case "img":
                foreach (var run in Image(e, format)) yield return run;
                break;
            case "script" or "style" or "svg":
                break;
            default:
                foreach (var child in e.ChildNodes.SelectMany(c => Inline(c, inner))) yield return child;
                break;
        }
    }

    /// <summary>A data image embedded as a picture; otherwise a link to its source, labelled with its alt text (or file name).</summary>
    private IEnumerable<OpenXmlElement> Image(IElement img, Format format)
    {
        var src = img.GetAttribute("src") ?? "";
        if (Picture(src, img.GetAttribute("alt") ?? "") is { } picture)
        {
            yield return picture;
            yield break;
        }
        // An image with an address is never downloaded here: it becomes its alt text or file name
        // in brackets, linked only in LinkExternal mode. HtmlToOpenXml instead downloads and
        // embeds such an image in Embed mode, and references the picture itself in LinkExternal
        // mode.
        var label = img.GetAttribute("alt") is { Length: > 0 } alt ? alt : Path.GetFileName(src.Split('?', '#')[0]);
        var run = new Run(MakeRunProperties(format), new Text("[" + label + "]") { Space = SpaceProcessingModeValues.Preserve });
        if (ImageProcessing == ImageProcessingMode.LinkExternal && !src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && src.Length > 0)
            yield return Linked(run, format with { Link = src });
        else
            yield return run;
    }

    /// <summary>A base64 data: PNG, JPEG or GIF as an image part and an inline drawing at its pixel size,
    /// no wider than the text; null for anything else.</summary>
    private Run? Picture(string src, string alt)
    {
        var comma = src.IndexOf(',');
        if (!src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0) return null;
        var header = src[5..comma].ToLowerInvariant();
        PartTypeInfo? type = header.Split(';')[0] switch
        {
            "image/png" => ImagePartType.Png,
            "image/jpeg" or "image/jpg" => ImagePartType.Jpeg,
            "image/gif" => ImagePartType.Gif,
            _ => null,
        };
        if (type is null || !header.EndsWith(";base64")) return null;
        byte[] bytes;
        try { bytes = Convert.FromBase64String(src[(comma + 1)..]); } catch (FormatException) { return null; }
        if (PixelSize(bytes) is not var (width, height)) return null;

        var part = mainPart.AddImagePart(type.Value);
        using (var stream = new MemoryStream(bytes)) part.FeedData(stream);
        long cx = width * EmuPerPixel, cy = height * EmuPerPixel;
        if (cx > TextWidthEmu) (cx, cy) = (TextWidthEmu, cy * TextWidthEmu / cx);
        var id = ++_pictures;
        var name = "Picture " + id;
        var graphic = new A.Graphic(new A.GraphicData(new Pic.Picture(
            new Pic.NonVisualPictureProperties(
                new Pic.NonVisualDrawingProperties { Id = 0U, Name = name, Description = alt },
                new Pic.NonVisualPictureDrawingProperties()),
            new Pic.BlipFill(new A.Blip { Embed = mainPart.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
            new Pic.ShapeProperties(
                new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = cx, Cy = cy }),
                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" });
        return new Run(new Drawing(new DW.Inline(
            new DW.Extent { Cx = cx, Cy = cy },
            new DW.EffectExtent { LeftEdge = 0, TopEdge = 0, RightEdge = 0, BottomEdge = 0 },
            new DW.DocProperties { Id = id, Name = name, Description = alt },
            new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
            graphic)
        { DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U }));
    }

    /// <summary>Width and height in pixels from a PNG, GIF or JPEG header.</summary>
    private static (long Width, long Height)? PixelSize(byte[] b)
    {
        if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            return ((b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19], (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23]);
        if (b.Length >= 10 && b[0] == (byte)'G' && b[1] == (byte)'I' && b[2] == (byte)'F')
            return (b[6] | (b[7] << 8), b[8] | (b[9] << 8));
        // JPEG: walk the segments to the first start-of-frame (C0–CF, but not DHT C4, JPG C8 or DAC CC).
        for (var i = 2; b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length && b[i] == 0xFF;)
        {
            var marker = b[i + 1];
            if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            i += 2 + ((b[i + 2] << 8) | b[i + 3]);
        }
        return null;
    }

    private OpenXmlElement Linked(Run run, Format format)
    {
        if (format.Link is null || !Uri.TryCreate(format.Link, UriKind.Absolute, out var uri)) return run;
        run.RunProperties ??= new RunProperties();
        run.RunProperties.Append(new Color { Val = "0969DA" }, new Underline { Val = UnderlineValues.Single });
        var relationship = mainPart.AddHyperlinkRelationship(uri, true);
        return new Hyperlink(run) { Id = relationship.Id };
    }

    private static RunProperties MakeRunProperties(Format format)
    {
        var properties = new RunProperties();
        if (format.Code) properties.Append(new RunFonts { Ascii = Mono, HighAnsi = Mono, ComplexScript = Mono });
        if (format.Bold) properties.Append(new Bold());
        if (format.Italic) properties.Append(new Italic());
        if (format.Strike) properties.Append(new Strike());
        if (format.Code) properties.Append(new FontSize { Val = "19" });
        return properties;
    }

    /// <summary>Heading1–Heading6 paragraph styles, so headings show as headings and in the navigation pane.</summary>
    private void EnsureHeadingStyles()
    {
        var part = mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<StyleDefinitionsPart>();
        part.Styles ??= new Styles();
        string[] sizes = ["40", "32", "28", "24", "22", "22"];
        for (var level = 1; level <= 6; level++)
        {
            var id = "Heading" + level;
            if (part.Styles.Elements<Style>().Any(s => s.StyleId == id)) continue;
            part.Styles.Append(new Style(
                new StyleName { Val = "heading " + level },
                new BasedOn { Val = "Normal" },
                new NextParagraphStyle { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(new KeepNext(), new SpacingBetweenLines { Before = "240", After = "80" },
                    new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(new Bold(), new FontSize { Val = sizes[level - 1] }))
            { Type = StyleValues.Paragraph, StyleId = id });
        }
        part.Styles.Save();
    }
}
