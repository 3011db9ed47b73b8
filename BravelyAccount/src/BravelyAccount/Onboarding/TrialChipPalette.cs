using BravelyAccount.Offer;
namespace BravelyAccount.Onboarding
{
    /// <summary>
    /// The trial chip's colours, composited up front.
    ///
    /// <para>Its fill is the app accent at 12%, composited against a stated
    /// title bar, so the chip is a pure function of the theme and
    /// <c>IsLight</c>.</para>
    /// </summary>
    public sealed record TrialChipPalette
    {
        /// <summary>
        /// A private constructor forces every instance through For, which means the defaults below
        /// act only as the dark-theme starting values.
        /// </summary>
        private TrialChipPalette() { }

        /// <summary>The accent tint opacity of the chip's fill.</summary>
        public const double TintOpacity = 0.12;

        /// <summary>The light title bar the chip sits on.</summary>
        private const string LightChrome = "#FFFFFF";

        /// <summary>The dark title bar the chip sits on.</summary>
        private const string DarkChrome = "#1A1A1F";

        public bool IsLight { get; private init; }

        /// <summary>The background fill, no opacity.</summary>
        public string Fill { get; private init; } = DarkChrome;

        /// <summary>Text ink.</summary>
        public string Ink { get; private init; } = "#D4D4D8";

        /// <summary>The accent used as ink - the chip's call to action.</summary>
        public string LinkInk { get; private init; } = "#A78BFA";

        /// <summary>The accent edge.</summary>
        public string Edge { get; private init; } = "#A78BFA";

        /// <summary>
        /// Composites the chip over the light or dark title bar it sits on.
        /// </summary>
        public static TrialChipPalette For(OfferTheme theme, bool isLight)
        {
            ArgumentNullException.ThrowIfNull(theme);

            // Inks are checked against the composited fill, not the bare chrome, because the
            // chip's 12% tint changes the fill's luminance.
            var chrome = BravelyContrast.ParseHex(isLight ? LightChrome : DarkChrome);

            // Fill: accent at 12% over the chrome.
            var fill = Composite(BravelyContrast.ParseHex(theme.Accent), TintOpacity, chrome);

            // Ink sits on the fill; it must clear 4.5:1 there.
            var ink = BravelyContrast.ParseHex(isLight ? "#3F3F46" : "#D4D4D8");
            // The accent ink is passed through InkOn so it reaches 4.5:1 on this fill.
            var linkInk = BravelyAccentInk.InkOn(
                BravelyContrast.ParseHex(theme.Ink(OfferInkRole.Accent, isLight)),
                fill,
                floor: BravelyContrast.TextFloor);

            // The edge is UI non-text; 3:1 is the floor (WCAG 1.4.11).
            var edge = BravelyAccentInk.InkOn(
                BravelyContrast.ParseHex(theme.Stroke(OfferInkRole.Accent, isLight)),
                fill,
                floor: BravelyContrast.NonTextFloor);

            // Plain ink also goes through InkOn at 4.5, so the fixed grey can be adjusted when the
            // tinted fill lowers its contrast.
            return new TrialChipPalette
            {
                IsLight = isLight,
                Fill = BravelyContrast.ToHex(fill),
                Ink = BravelyContrast.ToHex(BravelyAccentInk.InkOn(ink, fill, floor: BravelyContrast.TextFloor)),
                LinkInk = BravelyContrast.ToHex(linkInk),
                Edge = BravelyContrast.ToHex(edge),
            };
        }

        /// <summary>
        /// <paramref name="over"/> at <paramref name="alpha"/> over <paramref name="on"/>,
        /// composited in gamma-encoded channel space.
        /// </summary>
        private static uint Composite(uint over, double alpha, uint on)
        {
            // Alpha is clamped, so values outside 0..1 act as fully on or fully off.
            var a = Math.Clamp(alpha, 0, 1);
            var r = Mix((over >> 16) & 0xFF, (on >> 16) & 0xFF, a);
            var g = Mix((over >> 8) & 0xFF, (on >> 8) & 0xFF, a);
            var b = Mix(over & 0xFF, on & 0xFF, a);
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Example: over 255, on 0, alpha 0.12 gives round(30.6) = 31.
        /// </summary>
        private static uint Mix(uint over, uint on, double alpha) =>
            (uint)Math.Clamp(Math.Round(over * alpha + on * (1 - alpha)), 0, 255);
    }
}
