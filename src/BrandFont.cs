using Eto.Drawing;

namespace RhinoCollab.Plugin;

/// <summary>
/// Brand typography — mirrors webapp.css's @font-face stack: Space Grotesk
/// (display/wordmark), IBM Plex Sans (UI text), IBM Plex Mono (tabular data).
///
/// The TTFs ship as embedded resources and load lazily on first use, each
/// family cached after its first lookup. Any failure falls back to a system font.
/// </summary>
internal static class BrandFont
{
    /// <summary>
    /// A null entry records a failed lookup, so a missing resource is scanned for only once and
    /// later calls go straight to the fallback.
    /// </summary>
    private static readonly Dictionary<string, FontFamily?> _families = new();

    /// <summary>
    /// Keeps each loaded font's byte stream reachable for the plugin's whole
    /// lifetime, on purpose: the family built by <see cref="FontFamily.FromStreams"/>
    /// reads from these streams, so they must not be disposed or collected.
    /// </summary>
    private static readonly List<System.IO.MemoryStream> _keep = new();

    /// <summary>
    /// Resource names may carry a namespace or folder prefix, so these are matched as suffixes in
    /// Family.
    /// </summary>
    private const string Display = "SpaceGrotesk-Bold.ttf";
    private const string TextRegular = "IBMPlexSans-Regular.ttf";
    private const string TextMedium = "IBMPlexSans-Medium.ttf";
    private const string TextSemiBold = "IBMPlexSans-SemiBold.ttf";
    private const string MonoRegular = "IBMPlexMono-Regular.ttf";
    private const string MonoMedium = "IBMPlexMono-Medium.ttf";

    private const float DefaultSize = 12f;

    /// <summary>Display wordmark (webapp.css `.wordmark`).</summary>
    public static Font Wordmark(float size) => Resolve(Display, size, fallback: SystemFonts.Bold(size));

    /// <summary>Body text. Use <paramref name="semibold"/> for emphasis (e.g. user names).</summary>
    public static Font Text(float? size = null, bool semibold = false)
    {
        var s = size ?? DefaultSize;
        return semibold
            ? Resolve(TextSemiBold, s, fallback: SystemFonts.Bold(s))
            : Resolve(TextRegular, s, fallback: SystemFonts.Default(s));
    }

    /// <summary>Badge/mono-overline text.</summary>
    public static Font TextMediumWeight(float? size = null)
    {
        var s = size ?? DefaultSize;
        return Resolve(TextMedium, s, fallback: SystemFonts.Default(s));
    }

    /// <summary>Tabular data (`.mono` in webapp.css). Mono "medium" is the heaviest mono file available.</summary>
    public static Font Mono(float? size = null, bool medium = false)
    {
        var s = size ?? DefaultSize;
        return medium
            ? Resolve(MonoMedium, s, fallback: SafeMonoFallback(s, medium: true))
            : Resolve(MonoRegular, s, fallback: SafeMonoFallback(s, medium: false));
    }

    // Building a font from FontFamilies.Monospace can throw on machines where
    // no such family is registered; fall back to the default system font then.
    private static Font SafeMonoFallback(float size, bool medium)
    {
        try
        {
            return new Font(
                FontFamilies.Monospace,
                size,
                medium ? FontStyle.Bold : FontStyle.None,
                FontDecoration.None);
        }
        catch
        {
            return SystemFonts.Default(size);
        }
    }

    /// <summary>
    /// Eto has no letter-spacing property (unlike CSS `letter-spacing`), so
    /// tracked caps are approximated by inserting a hair space (U+200A)
    /// between adjacent non-space characters.
    /// </summary>
    public static string Track(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }
        if (text.Length < 2)
        {
            return text;
        }
        // Capacity of twice the length covers the worst case of one hair space after every
        // character but the last; "ABC" becomes five characters.
        var sb = new System.Text.StringBuilder(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            sb.Append(text[i]);
            // No hair space goes next to a space, so "AB CD" gets one between A and B and one
            // between C and D, but none around the gap.
            if (i < text.Length - 1 && text[i] != ' ' && text[i + 1] != ' ')
            {
                sb.Append('\u200A');
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// The fallback is built by the caller before this runs. Any exception from loading the family
    /// or building the font returns that fallback instead.
    /// </summary>
    private static Font Resolve(string resource, float size, Font fallback)
    {
        try
        {
            var family = Family(resource);
            return family != null ? new Font(family, size) : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static FontFamily? Family(string resource)
    {
        // A cached null is returned as well, which Resolve turns into the fallback.
        if (_families.TryGetValue(resource, out var cached))
        {
            return cached;
        }

        FontFamily? family = null;
        try
        {
            var assembly = typeof(BrandFont).Assembly;
            var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null)
            {
                // Manifest resource names carry a namespace/folder prefix —
                // match by suffix rather than guessing the prefix.
                foreach (var name in assembly.GetManifestResourceNames())
                {
                    if (name.EndsWith(resource, StringComparison.Ordinal))
                    {
                        stream = assembly.GetManifestResourceStream(name);
                        break;
                    }
                }
            }

            if (stream != null)
            {
                // Copy the font into a memory stream that stays alive in _keep
                // for the family's whole lifetime.
                var memory = new System.IO.MemoryStream();
                stream.CopyTo(memory);
                stream.Dispose();
                // CopyTo leaves the position at the end, so without this rewind FromStreams would
                // read an empty stream.
                memory.Position = 0;
                _keep.Add(memory);
                family = FontFamily.FromStreams(new[] { (System.IO.Stream)memory });
            }
        }
        catch
        {
            family = null;
        }

        // Stored even when null, so a failed load is not retried for this resource.
        _families[resource] = family;
        return family;
    }
}
