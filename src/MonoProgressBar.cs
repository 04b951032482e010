/*
 * Draws a rounded progress track filled in proportion to Value between MinValue and MaxValue. When
 * there is room, an optional caption on the left and a whole-number percentage on the right are
 * drawn above the bar.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

internal sealed class MonoProgressBar : Drawable
{
    private int _value;
    private string? _caption;

    public int MinValue { get; set; }
    public int MaxValue { get; set; } = 100;

    public MonoProgressBar()
    {
        Height = 31;
        BackgroundColor = DesignTokens.BgApp;
    }

    public int Value
    {
        get => _value;
        set
        {
            // Clamps against the bounds in effect at the time of the set; changing MinValue or
            // MaxValue later does not re-clamp a stored value.
            int clamped = Math.Max(MinValue, Math.Min(MaxValue, value));
            if (clamped == _value) return;
            _value = clamped;
            Invalidate();
        }
    }

    public string? Caption
    {
        get => _caption;
        set { _caption = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float w = Width, h = Height;
        if (w <= 2 || h <= 2) return;

        // A range of at least 1 avoids dividing by zero when MinValue equals MaxValue.
        int range = Math.Max(1, MaxValue - MinValue);
        float f = (float)(_value - MinValue) / range;
        f = Math.Max(0f, Math.Min(1f, f));

        const float barH = 9f;

        // The text row is drawn only when at least 8 pixels remain above the 9-pixel bar and its
        // 6-pixel gap, which means a height of 23 or more; the default of 31 qualifies.
        if (h - barH - 6 >= 8)
        {
            if (!string.IsNullOrEmpty(_caption))
            {

                g.DrawText(BrandFont.Text(9), DesignTokens.TextSecondary, 0, 0, _caption!);
            }
            var pctFont = BrandFont.Mono(9, medium: true);
            string pct = $"{(int)Math.Round(f * 100)}%";
            var sz = g.MeasureString(pctFont, pct);
            g.DrawText(pctFont, DesignTokens.TextSecondary, w - sz.Width, 0, pct);
        }

        float barY = h - barH;
        var track = new RectangleF(0, barY, w, barH);
        g.FillPath(DesignTokens.BgRaised, GraphicsPath.GetRoundRect(track, barH / 2));

        // Any nonzero progress is drawn at least as wide as the bar is tall, so it still shows as
        // a rounded cap: at width 200 and 2%, the 4-pixel fill widens to 9.
        float fillW = Math.Max(f > 0 ? barH : 0, w * f);
        if (fillW > 0)
        {
            var fill = new RectangleF(0, barY, fillW, barH);
            g.FillPath(DesignTokens.Paper, GraphicsPath.GetRoundRect(fill, barH / 2));
        }
    }
}
