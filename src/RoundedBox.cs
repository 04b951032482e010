/*
 * Hosts one child control inside a padded, rounded sunken panel with a 1-pixel border, painted
 * before the base paint runs.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

internal sealed class RoundedBox : Drawable
{
    public float Radius { get; set; }

    public RoundedBox(Control inner, int pad = 1, float radius = 8f)
    {
        Radius = radius;
        Padding = new Padding(pad);
        Content = inner;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float w = Width, h = Height;
        if (w > 2 && h > 2)
        {
            var rect = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            // Capping the radius at half the height keeps the corners valid on short boxes.
            var r = Math.Min(Radius, h / 2f);
            var path = GraphicsPath.GetRoundRect(rect, r);

            g.FillPath(DesignTokens.BgSunken, path);
            using (var pen = new Pen(DesignTokens.BorderDefault, 1)) g.DrawPath(pen, path);
        }

        base.OnPaint(e);
    }
}
