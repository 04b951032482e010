/*
 * Wraps an input control in a rounded, sunken field. The inner control is centered vertically and
 * stretched horizontally, then tinted with the field's background. Once the control has loaded,
 * reflection strips its native border and background, so only the rounded outline painted here
 * shows. Each styling step swallows its own exceptions, so a control that lacks these options
 * still displays.
 */
using System;
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

internal sealed class RoundedField : Drawable
{
    public RoundedField(Control inner, int height = 34, int padX = 12, int padY = 7)
    {
        Height = height;
        Padding = new Padding(padX, 0);

        Content = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            VerticalContentAlignment = VerticalAlignment.Center,
            Items = { new StackLayoutItem(inner, VerticalAlignment.Center, expand: true) },
        };

        // Only text boxes, password boxes and text areas are tinted; other controls are left as
        // they are.
        TintInner(inner);

        // Waits for LoadComplete so the native control object is available before reflection
        // inspects it.
        LoadComplete += (_, _) => StripNativeChrome(inner);
    }

    private static void TintInner(Control c)
    {
        try
        {
            if (c is TextBox tb)
            {
                tb.BackgroundColor = DesignTokens.BgSunken;
                tb.ShowBorder = false;
            }
            else if (c is PasswordBox pb)
            {
                pb.BackgroundColor = DesignTokens.BgSunken;
            }
            else if (c is TextArea ta)
            {
                ta.BackgroundColor = DesignTokens.BgSunken;
            }
        }
        catch { }
    }

    private static void StripNativeChrome(Control c)
    {
        try
        {
            var native = c.ControlObject;
            if (native == null) return;
            var t = native.GetType();

            // Each property is set only if the native type has it; missing ones are skipped.
            SetBool(native, t, "Bordered", false);
            SetBool(native, t, "Bezeled", false);
            SetBool(native, t, "DrawsBackground", false);

            var bt = t.GetProperty("BorderThickness", BindingFlags.Public | BindingFlags.Instance);
            if (bt != null && bt.CanWrite)
            {
                try
                {
                    // Builds a zero value by calling the property type's constructor with a single
                    // 0.0 argument. Types without such a constructor throw, and the step is
                    // skipped.
                    var zero = Activator.CreateInstance(bt.PropertyType, new object[] { 0.0 });
                    if (zero != null)
                    {
                        bt.SetValue(native, zero);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    private static void SetBool(object target, Type t, string name, bool value)
    {
        try
        {
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            // Only writable properties whose type is exactly bool are set.
            if (p != null && p.CanWrite && p.PropertyType == typeof(bool))
                p.SetValue(target, value);
        }
        catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float w = Width, h = Height;
        if (w > 2 && h > 2)
        {
            var rect = new RectangleF(0.5f, 0.5f, w - 1, h - 1);
            // The corner radius is fixed at 5, capped at half the height.
            var r = Math.Min(5f, h / 2f);
            var path = GraphicsPath.GetRoundRect(rect, r);
            g.FillPath(DesignTokens.BgSunken, path);
            using (var pen = new Pen(DesignTokens.BorderDefault, 1)) g.DrawPath(pen, path);
        }

        base.OnPaint(e);
    }
}
