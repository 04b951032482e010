/*
 * Draws a fixed-height status card for a live sync session: a colored dot with a letter-spaced
 * state label, a detail line beneath it, and a right-aligned button that raises DisconnectClicked.
 * Each property setter repaints only when its value actually changes. OnPaint works out the button
 * rectangle and stores it in _btnRect, and the mouse handlers use it for hover, press and click
 * hit-testing, so the button cannot be hit before the card has painted once.
 */
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

public class LiveStatusBar : Drawable
{

    public enum LiveState { Connected, Reconnecting, Disconnected, Disconnecting, Ended }

    private LiveState _state = LiveState.Disconnected;
    private bool _pulseDim;
    private string _detail = "Real-time sync active";
    private bool _disconnectEnabled = true;
    private bool _hover;
    private bool _press;
    /// <summary>
    /// Button bounds from the last paint; empty until the first paint.
    /// </summary>
    private RectangleF _btnRect;

    public string ButtonText { get; set; } = "Disconnect";

    public event EventHandler<EventArgs>? DisconnectClicked;

    public LiveStatusBar()
    {
        Height = 62;
    }

    public LiveState State
    {
        get => _state;
        set { if (_state != value) { _state = value; Invalidate(); } }
    }

    public string Detail
    {
        get => _detail;
        set { var v = value ?? ""; if (_detail != v) { _detail = v; Invalidate(); } }
    }

    public bool PulseDim
    {
        get => _pulseDim;
        set { if (_pulseDim != value) { _pulseDim = value; Invalidate(); } }
    }

    public bool DisconnectEnabled
    {
        get => _disconnectEnabled;
        set { if (_disconnectEnabled != value) { _disconnectEnabled = value; Invalidate(); } }
    }

    /// <summary>
    /// Disconnected and Disconnecting both fall through to the danger color, while Ended uses the
    /// muted secondary text color.
    /// </summary>
    private Color Accent() => _state switch
    {
        LiveState.Connected => DesignTokens.Ok,
        LiveState.Reconnecting => DesignTokens.Warn,
        LiveState.Ended => DesignTokens.TextSecondary,
        _ => DesignTokens.Danger,
    };

    /// <summary>
    /// The labels differ from the enum names: Ended reads DISCONNECTED, while Disconnected falls to
    /// the default and reads CONNECTION LOST.
    /// </summary>
    private string StateLabel() => _state switch
    {
        LiveState.Connected => "LIVE",
        LiveState.Reconnecting => "RECONNECTING",
        LiveState.Disconnecting => "DISCONNECTING",
        LiveState.Ended => "DISCONNECTED",
        _ => "CONNECTION LOST",
    };

    /// <summary>
    /// Eto color channels are floats from 0 to 1, so scaling them by f darkens the color and keeps
    /// its alpha; PulseDim uses 0.5.
    /// </summary>
    private static Color Dim(Color c, float f) => new(c.R * f, c.G * f, c.B * f, c.A);
    /// <summary>
    /// Converts the float channels back to 0–255 integers and replaces alpha, so Alpha(accent, 15)
    /// gives the accent at about 6% opacity.
    /// </summary>
    private static Color Alpha(Color c, int a) => Color.FromArgb((int)(c.R * 255f), (int)(c.G * 255f), (int)(c.B * 255f), a);

    /// <summary>
    /// Draws one character at a time and advances by each character's measured width plus the extra
    /// tracking; returns the x just past the last character.
    /// </summary>
    private static float DrawTracked(Graphics g, Font f, Color c, float x, float y, string s, float tracking)
    {
        foreach (var ch in s)
        {
            var t = ch.ToString();
            g.DrawText(f, c, x, y, t);
            x += g.MeasureString(f, t).Width + tracking;
        }
        return x;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float W = Width, H = Height;
        var accent = Accent();

        var card = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, W - 1f, H - 1f), 8f);
        g.FillPath(DesignTokens.BgSurface, card);
        g.FillPath(Alpha(accent, 15), card);
        using (var cardPen = new Pen(Alpha(accent, 90), 1f)) g.DrawPath(cardPen, card);

        var dotColor = _pulseDim ? Dim(accent, 0.50f) : accent;
        var label = BrandFont.Text(11f, semibold: true);
        var detail = BrandFont.Text(10f);
        const float left = 16f;

        var stateText = StateLabel();
        // Heights are measured on a sample with an ascender and a descender, so the layout does
        // not shift with the actual text.
        var labelH = g.MeasureString(label, "Xg").Height;
        var detailH = g.MeasureString(detail, "Xg").Height;
        var block = labelH + 3f + detailH;
        // The label, a 3-pixel gap and the detail line form one block centered vertically; cy is
        // the middle of the label line, where the 8-pixel dot is centered.
        var blockTop = (H - block) / 2f;
        var cy = blockTop + labelH / 2f;

        g.FillEllipse(dotColor, left, cy - 4f, 8f, 8f);
        DrawTracked(g, label, dotColor, left + 16f, blockTop, stateText, 0.9f);
        g.DrawText(detail, DesignTokens.TextSecondary, left, blockTop + labelH + 3f, _detail);

        var btnText = ButtonText;
        var btnFont = BrandFont.TextMediumWeight(12f);
        var bm = g.MeasureString(btnFont, btnText);
        // The button text gets 14 pixels of padding on each side. The button sits 16 pixels from
        // the right edge and is 30 pixels tall, centered vertically.
        var w = bm.Width + 28f;
        var x = W - 16f - w;
        var y = (H - 30f) / 2f;
        _btnRect = new RectangleF(x, y, w, 30f);
        var bp = GraphicsPath.GetRoundRect(_btnRect, 8f);

        var danger = DesignTokens.DangerDim;
        if (_disconnectEnabled)
        {
            if (_hover || _press)
            {
                int a = _press ? 42 : 24;
                g.FillPath(Alpha(danger, a), bp);
            }
            using (var borderPen = new Pen(danger, 1f)) g.DrawPath(borderPen, bp);
            g.DrawText(btnFont, danger, x + 14f, y + (30f - bm.Height) / 2f, btnText);
        }
        else
        {

            var border = DesignTokens.BorderStrong;
            var labelClr = DesignTokens.TextTertiary;
            using (var borderPen = new Pen(border, 1f)) g.DrawPath(borderPen, bp);
            g.DrawText(btnFont, labelClr, x + 14f, y + (30f - bm.Height) / 2f, btnText);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While disabled, the button never shows hover or the pointer cursor.
        bool hit = _disconnectEnabled && _btnRect.Contains(e.Location);
        if (hit != _hover) { _hover = hit; Invalidate(); }
        Cursor = hit ? Cursors.Pointer : Cursors.Default;
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover || _press) { _hover = false; _press = false; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (_disconnectEnabled && _btnRect.Contains(e.Location)) { _press = true; Invalidate(); }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        bool wasPress = _press;
        if (_press) { _press = false; Invalidate(); }
        // The click fires only when the press began on the button, the release lands on it and the
        // button is still enabled; releasing anywhere else just clears the press.
        if (wasPress && _disconnectEnabled && _btnRect.Contains(e.Location))
            DisconnectClicked?.Invoke(this, EventArgs.Empty);
        base.OnMouseUp(e);
    }
}
