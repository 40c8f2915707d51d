using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace MarkdownReader;

/// <summary>Header and footer controls, stamped into a PDF after PdfSharp has paginated it.</summary>
internal sealed record PdfBrand(string Organization, string LogoPath, string Accent,
    string Title, string Footer, bool CoverPage, bool Header, bool PageNumbers);

/// <summary>
/// Stamps a PDF after it is written: header logo and text across the top, footer text with page numbers across the bottom, all within the page's side margins. An optional cover page is left unstamped and out of the page count. The margin constants mirror the page layout the content was printed with.
/// </summary>
internal static partial class BrandedPdf
{
    // The CSS page layout these positions mirror.
    public const double MarginTop = 0.85, MarginBottom = 0.8, MarginSide = 0.75;
    /// <summary>
    /// Margins are in inches, and 72 points make an inch: a 0.75in side margin is 54pt.
    /// </summary>
    const double Pt = 72;
    const string Family = "Brand";
    static readonly object FontSetup = new();   // the global resolver is set once, under lock, since stamps may run concurrently

    public static void Stamp(string input, string output, PdfBrand brand)
    {
        // Sets a resolver only when none is installed yet, so an existing global resolver is kept.
        lock (FontSetup)
            GlobalFontSettings.FontResolver ??= CreateFontResolver();
        using var doc = PdfReader.Open(input);
        if (brand.Title.Length > 0) doc.Info.Title = brand.Title;
        var first = brand.CoverPage && doc.PageCount > 1 ? 1 : 0; // the cover page stays unstamped; a one-page document has no cover to skip
        // With a cover on a 5-page document, total is 4 and the stamped pages read 1 to 4.
        var total = doc.PageCount - first;

        // Unicode encoding lets non-Latin organization, title and footer text render.
        var opts = new XPdfFontOptions(PdfFontEncoding.Unicode);
        var small = new XFont(Family, 8.5, XFontStyleEx.Regular, opts);
        var smallBold = new XFont(Family, 8.5, XFontStyleEx.Bold, opts);
        var tiny = new XFont(Family, 8, XFontStyleEx.Regular, opts);
        var ink = new XSolidBrush(XColor.FromArgb(0x1F, 0x23, 0x28));
        var muted = new XSolidBrush(XColor.FromArgb(0x65, 0x6D, 0x76));
        var rule = new XPen(ParseColor(brand.Accent), 0.75);
        // Disposing a null logo is a no-op, so no logo is loaded when the header is off.
        using var logo = brand.Header ? LoadLogo(brand.LogoPath) : null;

        for (var i = first; i < doc.PageCount; i++)
        {
            var page = doc.Pages[i];
            double width = page.Width.Point, height = page.Height.Point;
            double x0 = MarginSide * Pt, x1 = width - MarginSide * Pt;
            using var g = XGraphics.FromPdfPage(page);
            if (brand.Header)
            {
                double top = 0.5 * Pt;
                double textY = top, baseY = 0.62 * Pt;                  // the accent rule runs just under the header text
                double x = x0;
                if (logo != null)                                       // the logo leads the header: up to 1.3in wide, 14pt tall
                {
                    // The height cap of 14 is below MarginTop*Pt-2 (59.2), so it wins. Math.Max(1,
                    // …) avoids dividing by zero for a zero-sized image.
                    double h = Math.Min(MarginTop * Pt - 2, 14), w = Math.Min(1.3 * Pt, h * logo.PixelWidth / Math.Max(1, logo.PixelHeight));
                    // The height is recomputed from the capped width to keep the aspect ratio: a
                    // 400×40 logo gets h=14, w=min(93.6, 140)=93.6, then h=9.36.
                    h = w * logo.PixelHeight / Math.Max(1, logo.PixelWidth);
                    // The logo's bottom edge sits 2pt below the header baseline.
                    g.DrawImage(logo, x, top + 2 - h, w, h);
                    x += w + 6;                                         // a gap before the organization name
                }
                if (brand.Organization.Length > 0)
                {
                    // The organization may take at most half of the remaining width, which leaves
                    // room for the title.
                    var org = Fit(g, brand.Organization, smallBold, (x1 - x) / 2);
                    g.DrawString(org, smallBold, ink, x, textY, XStringFormats.BaseLineLeft);
                    x += g.MeasureString(org, smallBold).Width;
                }
                if (brand.Title.Length > 0)
                {
                    // The title keeps an 18pt gap from the organization and is right-aligned at
                    // x1.
                    var title = Fit(g, brand.Title, small, x1 - x - 18);
                    // Fit returns empty when not even one character plus an ellipsis fits, so
                    // nothing is drawn.
                    if (title.Length > 0) g.DrawString(title, small, muted, x1, textY, XStringFormats.BaseLineRight);
                }
                g.DrawLine(rule, x0, baseY, x1, baseY);
            }
            double rightEdge = width - MarginSide * Pt;
            double bottom = height - 0.42 * Pt;                         // the footer baseline sits inside the bottom margin
            if (brand.PageNumbers)
            {
                var text = $"Page {i - first + 1} of {total}";
                g.DrawString(text, tiny, muted, x1, bottom, XStringFormats.BaseLineRight);
                // The footer text then stops 18pt short of the page number.
                rightEdge -= g.MeasureString(text, tiny).Width + 18;
            }
            if (brand.Footer.Length > 0)
            {
                var text = Fit(g, brand.Footer, tiny, rightEdge - x0);
                if (text.Length > 0) g.DrawString(text, tiny, muted, x0, bottom, XStringFormats.BaseLineLeft);
            }
        }
        doc.Save(output);
    }

    static string Fit(XGraphics g, string text, XFont font, double width)
    {
        // Line breaks are flattened because the text is drawn on one line.
        text = text.Replace('\n', ' ').Replace('\r', ' ').Trim();
        if (g.MeasureString(text, font).Width <= width) return text;
        // Shortens one character at a time from the longest candidate, so the first fit is the
        // longest one.
        for (var len = text.Length - 1; len > 0; len--)            // a long footer clips with an ellipsis rather than spilling onto the text
        {
            var s = text[..len].TrimEnd() + "…";
            if (g.MeasureString(s, font).Width <= width) return s;
        }
        return "";
    }

    static XColor ParseColor(string hex)
    {
        var h = hex.TrimStart('#');
        // Only six hex digits are accepted; anything else, such as "#abc" or an empty string,
        // falls back to the default colour.
        return h.Length == 6 && int.TryParse(h, NumberStyles.HexNumber, null, out var rgb)
            ? XColor.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255)
            : ParseColor(AppSettings.DefaultAccent);
    }

    static IFontResolver CreateFontResolver() => new LinuxFontResolver();

    /// <summary>The logo as an image; null for no path, or a file that is missing or cannot be read (SVG among them).</summary>
    static XImage? LoadLogo(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
        try { return XImage.FromFile(path); }
        catch (Exception) { return null; }   // any decoding failure means no header image, not a failed export
    }

    /// <summary>Serves every family as regular or bold (italic gets the upright face) from the sans-serif faces FontFiles finds.</summary>
    sealed class LinuxFontResolver : IFontResolver, IFontResolverMarker
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
            => new(bold ? "bold" : "regular");

        public byte[] GetFont(string faceName)
        {
            var bold = faceName == "bold";
            // A missing bold face falls back to the regular one.
            var file = FontFiles.Find(bold) ?? (bold ? FontFiles.Find(false) : null);
            return file is not null ? File.ReadAllBytes(file)
                : throw new FileNotFoundException("Couldn't find a sans-serif TrueType font (DejaVu Sans, Noto Sans, Liberation Sans or FreeSans).");
        }
    }
}
