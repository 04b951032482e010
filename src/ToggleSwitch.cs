using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

/// <summary>
/// Toggle switch 42x22: rounded track in Paper when on and BgRaised when off,
/// knob in BgApp when on and TextSecondary when off. The click area is the entire control.
/// </summary>
public class ToggleSwitch : Drawable
{
    private static readonly Color OnColor = DesignTokens.Paper;
    private static readonly Color OffColor = DesignTokens.BgRaised;
    private static readonly Color OnKnob = DesignTokens.BgApp;
    private static readonly Color OffKnob = DesignTokens.TextSecondary;

    private bool _checked;

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value raises no event and causes no repaint.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            // The event fires after the repaint request, so handlers see the new value; setting
            // Checked from code also raises it.
            CheckedChanged?.Invoke(this, System.EventArgs.Empty);
        }
    }

    /// <summary>Raised whenever the value changes, by a click or in code (same as CheckBox).</summary>
    public event System.EventHandler CheckedChanged;

    public ToggleSwitch()
    {
        Size = new Size(42, 22);
        Cursor = Cursors.Pointer;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Every mouse button press flips the value; there is no press-and-release pairing.
        Checked = !Checked;
        e.Handled = true;
        base.OnMouseDown(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float w = Width, h = Height, r = h / 2f;
        // One pixel is taken off width and height so the antialiased edge stays inside the control
        // bounds.
        var track = GraphicsPath.GetRoundRect(new RectangleF(0, 0, w - 1, h - 1), r);
        g.FillPath(_checked ? OnColor : OffColor, track);

        float knob = h - 6f;                       // Knob diameter 16 = track height minus 3px offset each side
        // The knob keeps a 3px inset from the end of the track on either side, so at 42 wide the
        // on position puts its left edge at 23.
        float cx = _checked ? w - knob - 3f : 3f, cy = 3f;
        g.FillEllipse(_checked ? OnKnob : OffKnob, cx, cy, knob, knob);
    }
}
