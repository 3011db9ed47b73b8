namespace BravelyAccount.Offer
{
    /// <summary>The light grounds an offer ink must read on.</summary>
    public static class BravelyLightSurface
    {
        public const uint Card = 0xFFFFFF;
        public const uint Surface = 0xF8F8F8;
        public const uint Elevated = 0xF0F0F0;
        /// <summary>
        /// Border is the darkest ground, which is why Hardest equals it.
        /// </summary>
        public const uint Border = 0xD4D4D4;

        /// <summary>The ground with the least contrast against a dark ink.</summary>
        public const uint Hardest = 0xD4D4D4;

        /// <summary>
        /// WorstOnLightLadder walks this list, so a ground added here tightens every light-ink
        /// check.
        /// </summary>
        public static readonly IReadOnlyList<uint> All = new uint[] { Card, Surface, Elevated, Border };
    }

    /// <summary>The dark grounds an offer ink must read on.</summary>
    public static class BravelyDarkSurface
    {
        public const uint PageBackground = 0x0A0711;
        public const uint CardTop = 0x1E153F;
        public const uint CardBottom = 0x190F36;
        public const uint GsoCardTop = 0x241852;

        /// <summary>
        /// The brightest of <paramref name="grounds"/>, the one a light ink has
        /// the least contrast against; <see cref="PageBackground"/> when there
        /// are none.
        /// </summary>
        public static uint Hardest(IEnumerable<uint> grounds)
        {
            ArgumentNullException.ThrowIfNull(grounds);
            var hardest = PageBackground;
            // Starting below zero means the first ground always wins, even pure black with
            // luminance 0. On a tie the earlier ground is kept.
            var brightest = -1.0;
            foreach (var ground in grounds)
            {
                var luminance = BravelyContrast.RelativeLuminance(ground);
                if (luminance > brightest)
                {
                    brightest = luminance;
                    hardest = ground;
                }
            }

            return hardest;
        }

        /// <summary>
        /// PageBackground is here and is also Hardest's fallback, so an empty input still returns a
        /// real ground.
        /// </summary>
        public static readonly IReadOnlyList<uint> Shared = new uint[] { PageBackground, CardTop, CardBottom, GsoCardTop };
    }
}
