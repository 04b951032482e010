/*
 * Draws a flat rounded button in one of several color variants and raises Click. The mouse
 * handlers track hover and press flags. Skin turns those flags, Enabled and the variant into fill,
 * text and border colors, and the static Draw paints those colors into any rectangle, so other
 * code can reuse the same look. Changing Enabled resets the cursor and repaints.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

public class MonoButton : Drawable
{
    private string _text = "";
    private readonly MonoButtonVariant _variant;
    private bool _hover;
    private bool _press;

    public string Text
    {
        get => _text;
        set { _text = value ?? ""; Invalidate(); }
    }

    public event EventHandler<EventArgs>? Click;

    public MonoButton(string text, MonoButtonVariant variant = MonoButtonVariant.Primary, int height = 32)
    {
        _text = text;
        _variant = variant;
        Height = height;
        Cursor = Cursors.Pointer;
        EnabledChanged += (_, _) =>
        {
            Cursor = Enabled ? Cursors.Pointer : Cursors.Default;
            Invalidate();
        };
    }

    protected override void OnMouseEnter(MouseEventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(MouseEventArgs e) { _hover = false; _press = false; Invalidate(); base.OnMouseLeave(e); }
    /// <summary>
    /// Presses are ignored while disabled, so no press is recorded that could fire on release.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)  { if (Enabled) { _press = true; Invalidate(); } base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Click fires only if the button is enabled, the press started here and the pointer is
        // still inside. Leaving the control clears both flags, so dragging off cancels the click.
        bool fire = Enabled && _press && _hover;
        _press = false;
        Invalidate();
        if (fire) Click?.Invoke(this, EventArgs.Empty);
        base.OnMouseUp(e);
    }
    private void Skin(out Color fill, out Color text, out Color border)
    {
        // Disabled overrides every variant with a raised fill, tertiary text and no border.
        if (!Enabled)
        {
            fill = DesignTokens.BgRaised;
            text = DesignTokens.TextTertiary;
            border = Colors.Transparent;
            return;
        }
        switch (_variant)
        {
            case MonoButtonVariant.Primary:
                // Primary darkens by blending toward the app background: 8% on hover and 18% while
                // pressed.
                fill = _press ? Blend(DesignTokens.Paper, DesignTokens.BgApp, 0.18f)
                    : _hover ? Blend(DesignTokens.Paper, DesignTokens.BgApp, 0.08f)
                    : DesignTokens.Paper;
                text = DesignTokens.OnAccent;
                border = Colors.Transparent;
                break;
            case MonoButtonVariant.Secondary:
                fill = _press ? DesignTokens.BgRaised
                    : _hover ? DesignTokens.BgSurface
                    : Colors.Transparent;
                text = DesignTokens.Paper;
                border = _hover ? DesignTokens.BorderStrong : DesignTokens.BorderDefault;
                break;
            case MonoButtonVariant.Danger:
                // Danger keeps a fixed red tint whose alpha rises from 24 to 40 on hover or press,
                // with a 90-alpha border.
                fill = _hover || _press ? Color.FromArgb(40, 217, 59, 59) : Color.FromArgb(24, 217, 59, 59);
                text = DesignTokens.DangerDim;
                border = Color.FromArgb(90, 217, 59, 59);
                break;
            // Any other variant fills like Secondary, but without a border and with dimmer text.
            default:
                fill = _press ? DesignTokens.BgRaised
                    : _hover ? DesignTokens.BgSurface
                    : Colors.Transparent;
                text = DesignTokens.TextSecondary;
                border = Colors.Transparent;
                break;
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Skin(out var fill, out var text, out var border);
        Draw(e.Graphics, new RectangleF(0, 0, Width, Height), _text, fill, text, border);
    }

    public static void Draw(Graphics g, RectangleF r, string label,
        Color fill, Color text, Color border)
    {
        g.AntiAlias = true;
        var path = GraphicsPath.GetRoundRect(new RectangleF(r.X + 0.5f, r.Y + 0.5f, r.Width - 1, r.Height - 1), 5f);
        // Fully transparent fills and borders are skipped rather than drawn.
        if (fill.A > 0) g.FillPath(fill, path);
        if (border.A > 0)
            using (var pen = new Pen(border, 1f)) g.DrawPath(pen, path);
        var f = BrandFont.TextMediumWeight(12.5f);
        var sz = g.MeasureString(f, label);
        var tx = r.X + (float)System.Math.Round((r.Width - sz.Width) / 2f);
        var ty = r.Y + (float)System.Math.Round((r.Height - sz.Height) / 2f);
        g.DrawText(f, text, tx, ty, label);
    }

    /// <summary>
    /// Linear interpolation from a to b by t, always fully opaque; t = 0 returns a and t = 1
    /// returns b.
    /// </summary>
    private static Color Blend(Color a, Color b, float t) =>
        new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t, 1f);
}
