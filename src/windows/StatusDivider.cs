/*
 * Draws a one-pixel vertical line in LineColor down the middle of a fixed 9-by-14 status bar item.
 * The item is disabled, and its preferred size is its current Size, so layout never resizes it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace MarkdownReader;

/// <summary>A thin vertical line between status bar items.</summary>
internal sealed class StatusDivider : ToolStripItem
{
    public Color LineColor { get; set; } = SystemColors.ControlDark;

    public StatusDivider()
    {
        AutoSize = false;
        Size = new Size(9, 14);
        Enabled = false;
    }

    public override Size GetPreferredSize(Size constrainingSize) => Size;

    protected override void OnPaint(PaintEventArgs e)
    {
        int x = Width / 2;
        using var pen = new Pen(LineColor);
        e.Graphics.DrawLine(pen, x, 0, x, Height - 1);
    }
}
