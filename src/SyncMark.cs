using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

/// <summary>
/// RhinoCollab sync mark, reduced to the essentials: two 158° arcs separated by two 22° gaps,
/// the gaps centered at 345° and 165°.
/// Drawn in BgApp on a rounded square badge in the ink color, usable directly as an icon.
/// </summary>
internal static class SyncMark
{
    private const float FirstGap = 345f;   // Center of the first gap
    private const float SecondGap = 165f;  // Center of the second gap
    private const float GapDegrees = 22f;
    private const float MarkFraction = 0.62f;   // Mark outer diameter relative to badge size
    private const float StrokeRatio = 0.17f;    // Stroke width relative to outer diameter

    public static Drawable Create(int size = 22, Color? color = null)
    {
        Color ink = color ?? DesignTokens.Paper;   // Default badge color is Paper
        var d = new Drawable { Size = new Size(size, size) };
        d.Paint += (s, e) =>
        {
            var self = (Drawable)s;
            float cs = System.Math.Min(self.Width, self.Height);
            // A zero-sized control falls back to the requested size so the badge still has a
            // measurable square to paint into.
            if (cs <= 0) cs = size;
            // Centers the square badge when the control is not square, for example 30x22 gives cs
            // 22 and ox 4.
            float ox = (self.Width - cs) / 2f, oy = (self.Height - cs) / 2f;
            Paint(e.Graphics, cs, ink, ox, oy);
        };
        return d;
    }

    /// <summary>Draws a rounded square badge (corner radius 28% of size) in ink and the reduced sync mark on the Graphics.</summary>
    public static void Paint(Graphics g, float size, Color ink, float originX = 0f, float originY = 0f)
    {
        // Painting runs inside a paint handler, so any exception here is swallowed and the badge
        // is simply left incomplete.
        try
        {
            g.AntiAlias = true;
            float r = size * 0.28f;
            g.FillPath(ink, GraphicsPath.GetRoundRect(new RectangleF(originX, originY, size, size), r));
            float cx = originX + size / 2f, cy = originY + size / 2f;
            float outer = size * MarkFraction;
            float stroke = System.Math.Max(1f, outer * StrokeRatio);
            // With size 22, outer is about 13.6, stroke about 2.3 and radius about 5.7, so the
            // stroked ring spans the full outer diameter.
            float radius = (outer - stroke) / 2f;   // Stroke is centered on the ring; outer diameter = outer
            // Very small sizes can leave no ring radius once the stroke is taken off, so only the
            // badge is drawn.
            if (radius <= 0) return;
            using var pen = new Pen(DesignTokens.BgApp, stroke) { LineCap = PenLineCap.Round };
            // Two arcs of 180 minus the gap leave exactly two equal gaps around the circle.
            float sweep = 180f - GapDegrees;        // 158°
            var box = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);
            // Each arc starts half a gap past a gap center
            g.DrawArc(pen, box, FirstGap + GapDegrees / 2f, sweep);    // 356°
            g.DrawArc(pen, box, SecondGap + GapDegrees / 2f, sweep);   // 176°
        }
        catch
        {
            // Drawing failures should not affect the panel
        }
    }
}
