/*
 * Draws a list of named projects as fixed 38-pixel rows, each with a dot that shows whether the
 * project is live. The control's Height grows with the row count and never drops below one row.
 * Mouse moves set the hover row, a press selects a row, and a double-click selects and raises
 * Activated; RowAt maps a y position to a row index for all three.
 */
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

public class ProjectListView : Drawable
{
    private const int RowH = 38;

    private sealed class Row
    {
        public string Name = "";
        public string Key = "";
        public bool Live;
    }

    private readonly List<Row> _rows = new();
    private int _selected = -1;
    private int _hover = -1;

    public event EventHandler<EventArgs>? SelectedIndexChanged;
    public event EventHandler<EventArgs>? Activated;

    public ProjectListView()
    {
        Cursor = Cursors.Pointer;
        Height = RowH;
    }

    public int Count => _rows.Count;

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Out-of-range values, including any index into an empty list, become -1 (no
            // selection). SelectedIndexChanged fires only on a real change.
            int v = (value < 0 || value >= _rows.Count) ? -1 : value;
            if (_selected == v) return;
            _selected = v;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string? SelectedKey => (_selected >= 0 && _selected < _rows.Count) ? _rows[_selected].Key : null;

    /// <summary>
    /// Resets the selection directly, without raising SelectedIndexChanged.
    /// </summary>
    public void Clear()
    {
        _rows.Clear();
        _selected = -1;
        _hover = -1;
        Height = RowH;
        Invalidate();
    }

    public void Add(string name, string key, bool live = false)
    {
        _rows.Add(new Row { Name = name, Key = key, Live = live });
        Height = Math.Max(RowH, _rows.Count * RowH);
        Invalidate();
    }

    private int RowAt(float y)
    {
        // Integer division by the row height, so y = 80 gives row 2. Points below the last row
        // return -1.
        int i = (int)(y / RowH);
        return (i >= 0 && i < _rows.Count) ? i : -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int i = RowAt(e.Location.Y);
        if (i != _hover) { _hover = i; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        if (_hover != -1) { _hover = -1; Invalidate(); }
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        int i = RowAt(e.Location.Y);
        if (i >= 0) SelectedIndex = i;
        base.OnMouseDown(e);
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        int i = RowAt(e.Location.Y);
        if (i >= 0) { SelectedIndex = i; Activated?.Invoke(this, EventArgs.Empty); }
        base.OnMouseDoubleClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        // The card is sized to the rows rather than to the control, with at least one row so an
        // empty list still shows an empty card.
        int rows = Math.Max(1, _rows.Count);
        float W = Width, H = rows * RowH;
        var card = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, W - 1f, H - 1f), 5f);
        g.FillPath(DesignTokens.BgApp, card);
        // Clipping to the rounded card keeps square row highlights from covering its corners. The
        // border is drawn after ResetClip so it is not clipped.
        g.SetClip(card);

        var nameFont = BrandFont.Mono(12);
        for (int i = 0; i < _rows.Count; i++)
        {
            float ry = i * RowH;
            var r = _rows[i];
            // Selection takes precedence over hover when both fall on the same row.
            if (i == _selected)
                g.FillRectangle(DesignTokens.BgRaised, 0, ry, W, RowH);
            else if (i == _hover)
                g.FillRectangle(DesignTokens.BgSurface, 0, ry, W, RowH);

            var dot = r.Live ? DesignTokens.Ok : DesignTokens.TextTertiary;
            g.FillEllipse(dot, 15, ry + RowH / 2f - 3, 6, 6);

            var sz = g.MeasureString(nameFont, r.Name);
            g.DrawText(nameFont, DesignTokens.Paper, 30, ry + (RowH - sz.Height) / 2f, r.Name);

            // Separators go only between rows, none after the last.
            if (i < _rows.Count - 1)
                g.FillRectangle(DesignTokens.BorderSubtle, 0, ry + RowH - 0.5f, W, 1f);
        }

        g.ResetClip();
        using (var pen = new Pen(DesignTokens.BorderSubtle, 1f)) g.DrawPath(pen, card);
    }
}
