using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace MarkdownReader;

/// <summary>
/// Reworks the preview's HTML for import into another application — Word by
/// RTF or DOCX, mail by HTML body. What has to survive is block structure and
/// inline emphasis, link targets, inline images, tables, code and
/// blockquotes. Word gets a minimal set of inline styles; a mail body gets
/// richer inline styles, since the message carries no stylesheet.
/// </summary>
internal static class ExportHtml
{
    private const string Mono = "font-family:Consolas,'Courier New',monospace;font-size:9.5pt;";
    private const string Rule = "#d1d9e0";

    /// <summary>
    /// Cut back to the subset every common rich-text importer understands: no
    /// <c>class</c> or <c>id</c> reaching an importer, and task-list checkboxes
    /// made glyphs in the text rather than relying on a disabled form control
    /// surviving the import.
    /// </summary>
    public static string Simplify(string html)
    {
        var document = Parse(html, out var root);

        // <dl class="doc-meta"> is a definition list, which Word pastes as a
        // bare list of values with the labels lost. A paragraph of "Key: value"
        // lines reads the same and pastes anywhere.
        foreach (var block in root.QuerySelectorAll("dl.doc-meta").ToList())
        {
            // The matches were copied with ToList first, since replacing nodes while walking live
            // query results would disturb the iteration.
            var p = document.CreateElement("p");
            p.ClassName = "doc-meta";
            // Each child is expected to wrap one dt and one dd, and a child lacking either is
            // skipped. Two pairs become "<strong>A: </strong>x<br><strong>B: </strong>y".
            foreach (var pair in block.Children)
            {
                var term = pair.QuerySelector("dt");
                var detail = pair.QuerySelector("dd");
                if (term is null || detail is null) continue;
                // A br goes only between pairs, never before the first.
                if (p.ChildElementCount > 0) p.AppendChild(document.CreateElement("br"));
                var strong = document.CreateElement("strong");
                strong.TextContent = term.TextContent.Trim() + ": ";
                p.AppendChild(strong);
                // Inserted as markup, so links or emphasis inside the dd survive.
                p.Insert(AdjacentPosition.BeforeEnd, detail.InnerHtml);
            }
            block.Replace(p);
        }

        // Disabled <input> checkboxes paste inconsistently; a ballot-box glyph
        // in the text survives the import.
        foreach (var box in root.QuerySelectorAll("input[type=checkbox]").ToList())
            box.Replace(document.CreateTextNode(box.HasAttribute("checked") ? "☑" : "☐"));

        // The callout icon is an SVG that does not paste well; the title
        // already carries the kind.
        foreach (var icon in root.QuerySelectorAll(".callout-title svg").ToList())
            icon.Remove();

        return root.InnerHtml;
    }

    /// <summary>Minimal inline styles for Word.</summary>
    private static readonly (string Selector, string Css)[] WordStyles =
    [
        ("pre, code", "font-family:Consolas;"),
        ("th, p.callout-title", "font-weight:bold;"),
    ];

    /// <summary>
    /// Richer styling for mail bodies. The document supplies no stylesheet, so
    /// everything is inline per element.
    /// </summary>
    private static readonly (string Selector, string Css)[] EmailStyles =
    [
        ("h1", $"font-size:20pt;font-weight:bold;margin:16pt 0 8pt;padding-bottom:3pt;border-bottom:1px solid {Rule};"),
        ("h2", $"font-size:15pt;font-weight:bold;margin:16pt 0 6pt;padding-bottom:2pt;border-bottom:1px solid {Rule};"),
        ("h3", "font-size:12.5pt;font-weight:bold;margin:14pt 0 6pt;"),
        ("h4, h5, h6", "font-size:11pt;font-weight:bold;margin:12pt 0 4pt;"),
        ("p", "margin:0 0 10pt;"),
        ("p.doc-subtitle", "font-size:13pt;color:#59636e;"),
        ("ul, ol", "margin:0 0 10pt;padding-left:24pt;"),
        ("li", "margin:0 0 3pt;"),
        ("li > p", "margin:0 0 3pt;"),
        ("a", "color:#0969da;"),
        ("blockquote", $"margin:0 0 10pt;padding:0 0 0 10pt;border-left:3px solid {Rule};color:#59636e;"),
        ("pre", $"background:#f6f8fa;padding:8pt;margin:0 0 10pt;white-space:pre-wrap;{Mono}"),
        ("code", Mono),
        (":not(pre) > code", "background:#eff1f3;padding:0 2pt;"),
        ("table", "border-collapse:collapse;margin:0 0 10pt;"),
        ("th, td", $"border:1px solid {Rule};padding:4pt 8pt;vertical-align:top;"),
        ("th", "background:#f6f8fa;font-weight:bold;"),
        ("hr", $"border:none;border-top:1px solid {Rule};margin:12pt 0;"),
        ("img", "max-width:100%;"),
        ("div.callout", "margin:0 0 10pt;padding:4pt 10pt;border-left:4px solid #0969da;"),
        ("div.callout-tip", "border-left-color:#1a7f37;"),
        ("div.callout-important", "border-left-color:#8250df;"),
        ("div.callout-warning", "border-left-color:#9a6700;"),
        ("div.callout-caution", "border-left-color:#d1242f;"),
        ("p.callout-title", "font-weight:bold;margin:4pt 0;"),
        ("section.footnotes", $"margin-top:16pt;padding-top:6pt;border-top:1px solid {Rule};font-size:9.5pt;color:#59636e;"),
    ];

    private static IElement Styled(string html, (string Selector, string Css)[] styles)
    {
        Parse(html, out var root);
        // Each entry is appended to any existing style in array order, so a later entry wins for
        // the same property. That is how "th" overrides "th, td", and ":not(pre) > code" adds to
        // "code".
        foreach (var (selector, css) in styles)
            foreach (var element in root.QuerySelectorAll(selector))
                element.SetAttribute("style", element.GetAttribute("style") + css);
        return root;
    }

    /// <summary>
    /// For RTF and DOCX: the simplified HTML with the Word styles appended to
    /// each element's style.
    /// </summary>
    public static string ForWord(string html)
    {
        // Simplify runs first, so the styles land on the reshaped markup, including the doc-meta
        // paragraph.
        var root = Styled(Simplify(html), WordStyles);

        // A trailing newline inside <pre> becomes an extra empty line in Word. It is cut from the
        // last text node, so the nested code element and its styling stay.
        foreach (var block in root.QuerySelectorAll("pre"))
            if (block.Descendants<IText>().LastOrDefault() is { } last)
                last.Data = last.Data.TrimEnd('\n');
        return root.InnerHtml;
    }

    /// <summary>
    /// For a mail body: each base64 data-URL image turned into a MIME part
    /// referenced by <c>cid:</c>, and the body wrapped in a complete HTML
    /// document rather than a bare fragment.
    /// </summary>
    public static (string HtmlDocument, List<InlineImage> Images) ForEmail(string html)
    {
        var root = Styled(Simplify(html), EmailStyles);

        var images = new List<InlineImage>();
        foreach (var img in root.QuerySelectorAll("img[src^='data:']"))
            if (ParseDataUrl(img.GetAttribute("src")!) is { } parsed)
            {
                // Count + 1 numbers images from 1 in document order, and the part before the first
                // dot becomes the attachment name in EmlMessage. The GUID keeps IDs unique between
                // messages. An image whose data URL fails to parse keeps its original src.
                var cid = $"image{images.Count + 1}.{Guid.NewGuid():N}@markdown-reader";
                images.Add(new(cid, parsed.Mime, parsed.Data));
                img.SetAttribute("src", "cid:" + cid);
            }

        // The wrapper carries the base font, since the message has no stylesheet to supply one.
        var body = $"<div style=\"font-family:'Segoe UI',Calibri,Arial,sans-serif;font-size:11pt;line-height:1.45;color:#1f2328;\">{root.InnerHtml}</div>";
        return ("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"></head><body>" + body + "</body></html>", images);
    }

    /// <returns>MIME type and decoded bytes, or null when the URL is not a base64 data URL.</returns>
    public static (string Mime, byte[] Data)? ParseDataUrl(string url)
    {
        var comma = url.IndexOf(',');
        if (!url.StartsWith("data:", StringComparison.OrdinalIgnoreCase) || comma < 0) return null;
        // Skips "data:", which is 5 characters.
        var meta = url[5..comma];
        if (!meta.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null; // percent-encoded data is not decoded here
        try
        {
            // [..^7] drops ";base64". Example: "data:image/png;base64,…" gives meta
            // "image/png;base64" and MIME "image/png", while "data:;base64,…" falls back to
            // application/octet-stream.
            var mime = meta[..^7] is { Length: > 0 } m ? m : "application/octet-stream";
            return (mime, Convert.FromBase64String(url[(comma + 1)..]));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Images carried as MIME parts in a multipart/related message, referenced by <c>cid:</c>.</summary>
    public sealed record InlineImage(string ContentId, string MimeType, byte[] Data);

    /// <summary>
    /// A fresh document with its own container element, into which the
    /// fragment is parsed.
    /// </summary>
    private static IDocument Parse(string html, out IElement root)
    {
        // Parsing into a known div means root.InnerHtml returns just the fragment, without the
        // html and body the parser adds. Each call builds a fresh document, so no call sees
        // another's edits.
        var document = new HtmlParser().ParseDocument("<!DOCTYPE html><html><body><div id=\"mdr-root\"></div></body></html>");
        root = document.GetElementById("mdr-root")!;
        root.InnerHtml = html;
        return document;
    }
}
