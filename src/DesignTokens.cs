/*
 * Holds the shared color palette that the custom-drawn controls paint with, built from packed
 * 0xRRGGBB integers, plus a fixed list of presence colors picked per name.
 */
using Eto.Drawing;

namespace RhinoCollab.Plugin;

internal static class DesignTokens
{

    /// <summary>
    /// Unpacks the red, green and blue bytes from the packed integer and leaves alpha opaque.
    /// </summary>
    private static Color Hex(int rgb) => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    public static readonly Color BgApp = Hex(0x0B0D10);
    public static readonly Color BgSurface = Hex(0x14171C);
    public static readonly Color BgRaised = Hex(0x1D2127);
    public static readonly Color BgSunken = Hex(0x0F1216);

    public static readonly Color Paper = Hex(0xFAF9F7);
    public static readonly Color OnAccent = Hex(0x0B0D10);
    public static readonly Color TextSecondary = Hex(0x98A1AC);
    public static readonly Color TextTertiary = Hex(0x6B7480);

    public static readonly Color BorderSubtle = Hex(0x22262C);
    public static readonly Color BorderDefault = Hex(0x2F353D);
    public static readonly Color BorderStrong = Hex(0x3C434D);

    public static readonly Color Ok = Hex(0x1E9E62);
    public static readonly Color Warn = Hex(0xE0A008);
    public static readonly Color Danger = Hex(0xD93B3B);
    public static readonly Color DangerDim = Hex(0xE0898F);

    public static readonly Color[] Presence =
    {
        Hex(0xFF5A1F), Hex(0x19B8D8), Hex(0x8B5CF0), Hex(0x1E9E62), Hex(0xE0A008), Hex(0xE0489B),
    };

    /// <summary>
    /// Maps a name to the same presence color every time, using a multiply-by-31 character hash
    /// taken modulo the palette size. For "ab", h = 97*31 + 98 = 3105, and 3105 % 6 = 3 picks the
    /// fourth entry. Null or empty names get the first color.
    /// </summary>
    public static Color PresenceFor(string? name)
    {
        if (string.IsNullOrEmpty(name)) return Presence[0];
        var h = 0;
        foreach (var ch in name) h = h * 31 + ch;
        return Presence[Math.Abs(h) % Presence.Length];
    }
}
