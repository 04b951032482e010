using Eto.Drawing;
using Eto.Forms;

namespace RhinoCollab.Plugin;

/// <summary>
/// Single user's card row, painted 46 high: at the left a 26px rounded avatar square
/// (user color, one character initial), then the name with an optional "(you)" marker and
/// a second line with the connection status in its status color; an optional role badge sits at the right edge.
/// </summary>
public class UserCardView : Drawable
{
    private readonly Color _avatar;
    private readonly string _initial;
    private readonly string _name;
    private readonly bool _isYou;
    private readonly string _status;
    private readonly Color _statusColor;
    private readonly string _role;

    public UserCardView(string colorHex, string name, bool isYou, string status, Color statusColor, string role)
    {
        _name = name ?? "";
        _isYou = isYou;
        _status = status ?? "";
        _statusColor = statusColor;
        _role = role;
        // An empty or unparsable hex color falls back to a color derived from the name, so the
        // same name keeps the same avatar color.
        _avatar = !string.IsNullOrEmpty(colorHex) && Color.TryParse(colorHex, out var c) ? c : DesignTokens.PresenceFor(_name);
        // An empty name shows "?" as the initial; otherwise only the first UTF-16 character is
        // used, upper-cased.
        _initial = string.IsNullOrEmpty(_name) ? "?" : _name.Substring(0, 1).ToUpperInvariant();
        Height = 46;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        float w = Width, h = Height;

        g.FillRectangle(DesignTokens.BgApp, 0, 0, w, h);
        g.FillRectangle(DesignTokens.BorderSubtle, 0, h - 1, w, 1);   // Row separator

        const float av = 26f;
        float avTop = (h - av) / 2f;
        var avatarPath = GraphicsPath.GetRoundRect(new RectangleF(0, avTop, av, av), 5f);
        g.FillPath(_avatar, avatarPath);
        var initFont = BrandFont.Text(12, semibold: true);
        var initSize = g.MeasureString(initFont, _initial);
        g.DrawText(initFont, Colors.White, (av - initSize.Width) / 2f, avTop + (av - initSize.Height) / 2f, _initial);

        // Role badge flush with the right edge
        float rightLimit = w;
        if (!string.IsNullOrEmpty(_role))
        {
            var roleFont = BrandFont.Text(8, semibold: true);
            string roleText = _role.ToUpperInvariant();
            var rs = g.MeasureString(roleFont, roleText);
            float padX = 7f, badgeH = 18f;
            float badgeW = rs.Width + padX * 2;
            float bx = rightLimit - badgeW, by = (h - badgeH) / 2f;
            var badgePath = GraphicsPath.GetRoundRect(new RectangleF(bx, by, badgeW, badgeH), 4f);
            // Only the role "owner", in any letter case, gets the filled badge; every other
            // non-empty role gets an outlined badge.
            if (_role.Equals("owner", System.StringComparison.OrdinalIgnoreCase))
            {
                g.FillPath(Color.FromArgb(35, 35, 75, 255), badgePath);   // Dark blue background
                g.DrawText(roleFont, DesignTokens.Paper, bx + padX, by + (badgeH - rs.Height) / 2f, roleText);
            }
            else
            {
                using (var pen = new Pen(DesignTokens.BorderStrong)) g.DrawPath(pen, badgePath);
                g.DrawText(roleFont, DesignTokens.TextTertiary, bx + padX, by + (badgeH - rs.Height) / 2f, roleText);
            }
        }

        float textLeft = av + 10f;           // Text starts 10px right of the avatar
        var font = BrandFont.Text(12, semibold: true);
        var sub = BrandFont.Text(10);
        // Line heights are measured on "Xg" rather than the real text so ascender and descender
        // space stays the same whatever the name is.
        var hName = g.MeasureString(font, "Xg").Height;
        var hSub = g.MeasureString(sub, "Xg").Height;
        // The name line, a 2px gap and the status line are centered as one block in the 46px row.
        float blockTop = (h - (hName + 2 + hSub)) / 2f;
        g.DrawText(font, DesignTokens.Paper, textLeft, blockTop, _name);
        if (_isYou)
        {
            float nameW = g.MeasureString(font, _name).Width;
            // "(you)" is shifted down by the difference in line heights so it sits on the bottom
            // of the name line rather than its top.
            g.DrawText(sub, DesignTokens.TextTertiary, textLeft + nameW + 5f, blockTop + (hName - hSub), "(you)");
        }
        g.DrawText(sub, _statusColor, textLeft, blockTop + hName + 2, _status);
    }
}
