/*
 * Supplies the pixel metrics and typefaces for drawing a tag from three settings: shape, font
 * family and a size flag. Every derived size flips between two fixed values on Big, and the corner
 * radius also depends on the shape. Typefaces are looked up lazily and kept for the life of the
 * process, so each family is matched only once and later reads reuse it.
 */
using System.Collections.Concurrent;
using SkiaSharp;
using TerminalTags.Tagging;

namespace TerminalTags.Overlay;

/// <summary>
/// The tag look, in pixels at a 100% design scale.
/// </summary>
public sealed record OverlayStyle(TagShape Shape, string FontFamily, bool Big)
{
    public static OverlayStyle Default { get; } = new(TagShape.Rounded, "monospace", false);

    // Pixels at the 100% design scale. The close "x" sits with a small gap off the
    // pill's right edge.
    public const int DotX = 8;
    public const int CloseMargin = 6;
    public const float CloseFontSize = 14f;
    public const byte BackgroundAlpha = 242;
    public const byte DotAlpha = 77;
    public const byte CloseAlpha = 153;

    public const int ShadowPad = 10;

    /// <summary>
    /// Built on first access and then shared by all styles; a null family asks for the system
    /// default family in bold.
    /// </summary>
    static readonly Lazy<SKTypeface> _closeTypeface = new(() =>
    {
        try { return SKTypeface.FromFamilyName(null, SKFontStyle.Bold) ?? SKTypeface.Default; }
        catch { return SKTypeface.Default; }
    });
    static readonly ConcurrentDictionary<string, SKTypeface> TypefaceCache = new(StringComparer.OrdinalIgnoreCase);

    public int Height => Big ? 42 : 26;

    /// <summary>
    /// Pill takes half the height so each end is a full semicircle, for example 13 for the small
    /// 26px height; shapes other than Pill and Rounded get square corners.
    /// </summary>
    public float CornerRadius => Shape switch
    {
        TagShape.Pill => Height / 2f,
        TagShape.Rounded => Big ? 8f : 6f,
        _ => 0f,
    };

    public float FontSize => Big ? 18f : 11f;
    public int DotSize => Big ? 16 : 12;
    public int TextX => Big ? 32 : 26;
    public int CloseSize => Big ? 20 : 16;
    public int MinWidth => Big ? 150 : 100;
    public int WidthPad => Big ? 64 : 54;

    public SKTypeface LabelTypeface => ResolveTypeface(FontFamily);
    public static SKTypeface CloseTypeface => _closeTypeface.Value;

    static SKTypeface ResolveTypeface(string? family)
    {
        // Null or blank families map to "monospace", and trimming plus the case-insensitive cache
        // make " Mono" and "mono" share one entry.
        var fam = string.IsNullOrWhiteSpace(family) ? "monospace" : family.Trim();
        return TypefaceCache.GetOrAdd(fam, f =>
        {
            try
            {
                var mgr = SKFontManager.Default;
                // Falls back from the requested family to monospace via the font manager, then by
                // name, then the default typeface; the fallback is cached under the requested
                // name.
                return mgr.MatchFamily(f, SKFontStyle.Bold)
                    ?? mgr.MatchFamily("monospace", SKFontStyle.Bold)
                    ?? SKTypeface.FromFamilyName("monospace", SKFontStyle.Bold)
                    ?? SKTypeface.Default;
            }
            catch { return SKTypeface.Default; }
        });
    }
}
