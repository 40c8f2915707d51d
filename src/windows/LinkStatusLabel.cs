/*
 * Renders a link in a status bar label that stretches to fill the free space. OnPaint draws the
 * link itself rather than using the base Text. It turns line breaks into spaces, has
 * StatusBarText.MiddleEllipsis shorten the string against the padded width using TextRenderer
 * measurements, and draws the result. Setting Link repaints only when the value actually changes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarkdownReader;

/// <summary>A status bar label that shows a link, shortened in the middle to fit its width.</summary>
internal sealed class LinkStatusLabel : ToolStripStatusLabel
{
    /// <summary>
    /// Measuring and drawing share these flags so measured widths match what is drawn. NoPrefix
    /// keeps an ampersand in a link from turning into a mnemonic underline.
    /// </summary>
    private const TextFormatFlags Flags =
        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    private string _link = "";

    public LinkStatusLabel()
    {
        Spring = true;
        AutoToolTip = false;
        TextAlign = ContentAlignment.MiddleLeft;
    }

    public string Link
    {
        get => _link;
        set
        {
            if (_link == value)
            {
                return;
            }
            _link = value;
            Invalidate();
        }
    }

    public override Size GetPreferredSize(Size constrainingSize)
    {
        Size size = base.GetPreferredSize(constrainingSize);
        // Measuring a sample with both an ascender and a descender makes the row tall enough for
        // one line of text, even while Text is empty.
        int height = TextRenderer.MeasureText("Ag", Font, Size.Empty, Flags).Height + Padding.Vertical;
        return new Size(size.Width, Math.Max(size.Height, height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_link.Length == 0)
        {
            return;
        }
        var bounds = new Rectangle(Padding.Left, 0, Math.Max(0, Width - Padding.Horizontal), Height);
        if (bounds.Width <= 0)
        {
            return;
        }
        Graphics g = e.Graphics;
        Font font = Font;
        string text = StatusBarText.MiddleEllipsis(
            _link.Replace('\n', ' ').Replace('\r', ' '),
            bounds.Width,
            s => TextRenderer.MeasureText(g, s, font, new Size(int.MaxValue, int.MaxValue), Flags).Width);
        TextRenderer.DrawText(g, text, font, bounds, ForeColor, Flags);
    }
}
