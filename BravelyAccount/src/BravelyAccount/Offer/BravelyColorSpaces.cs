using System.Globalization;
namespace BravelyAccount.Offer {
    /// <summary>
    /// WCAG 2.x relative luminance and contrast ratio, plus hex parsing.
    /// </summary>
    public static class BravelyContrast {
        /// <summary>WCAG 1.4.3 minimum for text.</summary>
        public const double TextFloor = 4.5;

        /// <summary>1.4.11 minimum for non-text UI.</summary>
        public const double NonTextFloor = 3.0;

        /// <summary>WCAG 2.x relative luminance of an sRGB colour given as #RRGGBB (alpha, if present, is ignored).</summary>
        public static double RelativeLuminance(uint hex) {
            // Bits above 24 are ignored, so an alpha byte has no effect.
            var (r, g, b) = BravelySRGB.Components(hex);
            return RelativeLuminance(r, g, b);
        }

        // Exposed for tests of the formula itself, not for production call sites.
        internal static double RelativeLuminance(double r, double g, double b) =>
            0.2126 * BravelySRGB.ToLinear(r) + 0.7152 * BravelySRGB.ToLinear(g) + 0.0722 * BravelySRGB.ToLinear(b);

        /// <summary>(L1 + 0.05) / (L2 + 0.05), symmetric in its arguments.</summary>
        public static double Ratio(uint a, uint b) {
            var la = RelativeLuminance(a);
            var lb = RelativeLuminance(b);
            var hi = Math.Max(la, lb);
            var lo = Math.Min(la, lb);
            // The ratio runs from 1 for equal colours to 21 for black on white.
            return (hi + 0.05) / (lo + 0.05);
        }

        /// <summary>
        /// Worst-case ratio of <paramref name="hex"/> across the light ladder:
        /// a light ink must clear the bar on every ground.
        /// </summary>
        public static double WorstOnLightLadder(uint hex) {
            // With an empty All this would return double.MaxValue.
            var worst = double.MaxValue;
            foreach (var ground in BravelyLightSurface.All)
                worst = Math.Min(worst, Ratio(hex, ground));
            return worst;
        }

        /// <summary>Parses #RRGGBB or #AARRGGBB; the alpha byte is dropped.</summary>
        public static uint ParseHex(string hex)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(hex);
            // Trim then TrimStart means " #FFF000 " parses and "##FFF000" does too. Three-digit
            // shorthand is rejected.
            var d = hex.Trim().TrimStart('#');
            if (d.Length == 8)
                d = d[2..];                                  // drop alpha byte
            if (d.Length != 6
                || !uint.TryParse(d, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                throw new FormatException($"'{hex}' is not an #RRGGBB or #AARRGGBB colour.");
            return rgb;
        }

        /// <summary>
        /// The mask drops any alpha byte, so ToHex(ParseHex(x)) always returns six uppercase
        /// digits.
        /// </summary>
        public static string ToHex(uint rgb) =>
            "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// sRGB ⇄ linear light, shared by the WCAG luminance of <see cref="BravelyContrast"/>
    /// and the OKLab round trip. One transfer function, so the two metrics cannot
    /// drift from each other.
    /// </summary>
    internal static class BravelySRGB {
        internal static (double R, double G, double B) Components(uint hex) =>
            (((hex >> 16) & 0xFF) / 255.0, ((hex >> 8) & 0xFF) / 255.0, (hex & 0xFF) / 255.0);

        internal static uint Hex(double r, double g, double b) {
            // Rounding before the clamp means 0.998 × 255 = 254.49 rounds to 254.
            uint Byte(double c) => (uint)Math.Clamp(Math.Round(c * 255), 0, 255);
            return (Byte(r) << 16) | (Byte(g) << 8) | Byte(b);
        }

        /// <summary>
        /// 0.04045 is the sRGB breakpoint. At or below it the curve is linear, for example 0.04
        /// gives 0.0031.
        /// </summary>
        internal static double ToLinear(double c) =>
            c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

        /// <summary>
        /// This is the inverse of ToLinear. Its breakpoint 0.0031308 corresponds to 0.04045 after
        /// encoding.
        /// </summary>
        internal static double FromLinear(double c) =>
            c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1.0 / 2.4) - 0.055;
    }

    internal static class BravelyOKLab {
        /// <summary>
        /// A colour as OKLCh: lightness in [0,1], chroma (unbounded above), and
        /// hue in radians. The polar form of OKLab, because chroma is the one
        /// axis the fill algorithm must hold constant.
        /// </summary>
        internal readonly record struct Lch(double L, double C, double H);

        /// <summary>sRGB #RRGGBB to OKLCh.</summary>
        internal static Lch FromHex(uint hex) {
            var (r, g, b) = BravelySRGB.Components(hex);
            var lr = BravelySRGB.ToLinear(r);
            var lg = BravelySRGB.ToLinear(g);
            var lb = BravelySRGB.ToLinear(b);
            var l1 = 0.4122214708 * lr + 0.5363325363 * lg + 0.0514459929 * lb;
            var m1 = 0.2119034982 * lr + 0.6806995451 * lg + 0.1073969566 * lb;
            var s1 = 0.0883024619 * lr + 0.2817188376 * lg + 0.6299787005 * lb;
            var l = Math.Cbrt(l1);
            var m = Math.Cbrt(m1);
            var s = Math.Cbrt(s1);
            var a = 0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s;
            var bv = 1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s;
            var cv = 0.0259040371 * l + 0.7827717662 * m - 0.8086755860 * s;
            // The first component is OKLab lightness, and chroma and hue are the polar form of the
            // other two. An achromatic input gives C ≈ 0 and a hue that carries no meaning.
            return new Lch(a, Math.Sqrt(bv * bv + cv * cv), Math.Atan2(cv, bv));
        }

        /// <summary>OKLab (L, a, b) to gamma-encoded sRGB, unclamped.</summary>
        private static (double R, double G, double B) Srgb(double lightness, double a, double bb) {
            var l = lightness + 0.3963377774 * a + 0.2158037573 * bb;
            var m = lightness - 0.1055613458 * a - 0.0638541728 * bb;
            var s = lightness - 0.0894841775 * a - 1.2914855480 * bb;
            var l3 = l * l * l;
            var m3 = m * m * m;
            var s3 = s * s * s;
            return (
                BravelySRGB.FromLinear(4.0767416621 * l3 - 3.3077115913 * m3 + 0.2309699292 * s3),
                BravelySRGB.FromLinear(-1.2684380046 * l3 + 2.6097574011 * m3 - 0.3413193965 * s3),
                BravelySRGB.FromLinear(-0.0041960863 * l3 - 0.7034186147 * m3 + 1.7076147010 * s3));
        }

        /// <summary>
        /// The 1e-4 slack keeps rounding noise on exact primaries from counting as out of gamut.
        /// </summary>
        private static bool InGamut((double R, double G, double B) rgb) =>
            rgb.R is >= -1e-4 and <= 1 + 1e-4
            && rgb.G is >= -1e-4 and <= 1 + 1e-4
            && rgb.B is >= -1e-4 and <= 1 + 1e-4;

        /// <summary>
        /// OKLCh to #RRGGBB. Chroma is reduced, never hue or lightness, so the
        /// result stays on the requested hue and lightness; 32 bisection steps
        /// land within one 8-bit code value of the gamut boundary, which is
        /// finer than sRGB can represent. The clamp is a last resort for a
        /// lightness so high that even zero chroma is out of gamut.
        /// </summary>
        internal static uint Hex(Lch lch) {
            var c = lch.C;
            // An in-gamut colour keeps its full chroma and skips the search.
            if (!InGamut(Srgb(lch.L, c * Math.Cos(lch.H), c * Math.Sin(lch.H)))) {
                var lo = 0.0;
                var hi = c;
                // Each step halves [lo, hi]. After 32 steps the width is c/2^32, well below one
                // code value.
                for (var i = 0; i < 32; i++) {
                    var mid = (lo + hi) / 2;
                    if (InGamut(Srgb(lch.L, mid * Math.Cos(lch.H), mid * Math.Sin(lch.H))))
                        lo = mid;
                    else
                        hi = mid;
                }

                // lo is the largest chroma that tested in gamut, so the result never ends up just
                // outside the gamut.
                c = lo;
            }

            var rgb = Srgb(lch.L, c * Math.Cos(lch.H), c * Math.Sin(lch.H));
            return BravelySRGB.Hex(Math.Clamp(rgb.R, 0, 1), Math.Clamp(rgb.G, 0, 1), Math.Clamp(rgb.B, 0, 1));
        }

        /// <summary>
        /// Hue angle of a stated hex, DEGREES in [0,360).
        /// </summary>
        internal static double HueDegrees(uint hex) {
            var deg = FromHex(hex).H * 180.0 / Math.PI;
            // Atan2 returns values in (-π, π], so -90° is mapped to 270°.
            return deg < 0 ? deg + 360 : deg;
        }
    }
}
