/*
 * Draws a small pill-shaped badge showing an integer and repaints whenever Count is assigned. The
 * pill is filled with a raised background color, and the number is centered inside it in a medium
 * monospace font at a position rounded to whole pixels.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

public class CountChip : Drawable
{
    private int _count;
    public int Count
    {
        get => _count;
        set
        {
            _count = value;
            Invalidate();
        }
    }

    private static readonly Color Fill = DesignTokens.BgRaised;
    private static readonly Color Txt = DesignTokens.TextSecondary;
    private readonly Font _font = BrandFont.Mono(9, medium: true);

    public CountChip(int count = 0)
    {
        _count = count;
        Size = new Size(24, 18);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float W = Width, H = Height;
        // The radius is half the inset height, so an 18-pixel chip gets 8.5 and both ends come out
        // fully round.
        var path = GraphicsPath.GetRoundRect(new RectangleF(0.0f, 0.0f, W - 1.0f, H - 1.0f), (H - 1.0f) / 2.0f);
        g.FillPath(Fill, path);
        var txt = _count.ToString();
        var sz = g.MeasureString(_font, txt);
        var tx = (float)System.Math.Round((W - sz.Width) / 2.0f);
        var ty = (float)System.Math.Round((H - sz.Height) / 2.0f);
        g.DrawText(_font, Txt, tx, ty, txt);
    }
}
