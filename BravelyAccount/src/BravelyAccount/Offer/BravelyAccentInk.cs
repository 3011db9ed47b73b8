/*
 * Keeps an accent colour readable by returning it unchanged when it already meets a contrast
 * floor, and otherwise deriving a variant that changes only the L component of its BravelyOKLab
 * form. LightInk checks against BravelyContrast.WorstOnLightLadder, and InkOn checks against one
 * given ground. Each keeps its derived results in its own thread-safe dictionary, so the costly
 * search runs once per key. Both searches bisect L and then step it until the check passes.
 */
using System.Collections.Concurrent;

namespace BravelyAccount.Offer;

public static class BravelyAccentInk {

    /// <summary>
    /// Keys store the floor in thousandths, so 4.5 becomes 4500, and 4.5004 shares that entry and
    /// is derived with 4.5.
    /// </summary>
    private static readonly ConcurrentDictionary<(uint rgb, int floorKey), uint> Cache = new();
    private static readonly ConcurrentDictionary<(uint colour, uint ground, int floorKey), uint> GroundCache = new();

    public static uint LightInk(uint accent, double floor = 4.5) {
        if (BravelyContrast.WorstOnLightLadder(accent) >= floor)
            return accent;
        return Cache.GetOrAdd(
            (accent & 0xffffff, (int)Math.Round(floor * 1000)),
            key => Derive(key.rgb, key.floorKey / 1000d));
    }
    public static string LightInk(string accentHex, double floor = 4.5)
        => BravelyContrast.ToHex(LightInk(BravelyContrast.ParseHex(accentHex), floor));
    public static uint InkOn(uint colour, uint ground, double floor = 3.0) {
        colour &= 0xffffff;
        ground &= 0xffffff;
        if (BravelyContrast.Ratio(colour, ground) >= floor)
            return colour;
        return GroundCache.GetOrAdd((colour, ground, (int)Math.Round(floor * 1000)),
            key => DeriveOn(key.colour, key.ground, key.floorKey / 1000.0));
    }
    public static string InkOn(string colourHex, string groundHex, double floor = 3.0)
        => BravelyContrast.ToHex(InkOn(BravelyContrast.ParseHex(colourHex), BravelyContrast.ParseHex(groundHex), floor));
    private static uint DeriveOn(uint colour, uint ground, double floor) {
        var baseLch = BravelyOKLab.FromHex(colour);
        // Darken when the ground is brighter than the colour, otherwise lighten, unless only the
        // other direction can reach the floor, keeping the original hue and chroma.
        bool towardDark = BravelyContrast.RelativeLuminance(ground) >
                          BravelyContrast.RelativeLuminance(colour);
        if (BravelyContrast.Ratio(towardDark ? 0x000000u : 0xffffffu, ground) < floor &&
            BravelyContrast.Ratio(towardDark ? 0xffffffu : 0x000000u, ground) >= floor)
            towardDark = !towardDark;
        double lo = towardDark ? 0d : baseLch.L;
        double hi = towardDark ? baseLch.L : 1d;
        for (int i = 0; i < 40; i++) {
            double mid = (lo + hi) / 2d;
            bool passes = BravelyContrast.Ratio(BravelyOKLab.Hex(baseLch with { L = mid }), ground) >= floor;
            // This keeps lo on the passing side when darkening and hi on the passing side when
            // lightening. After 40 halvings, that leaves the L closest to the original that still
            // passes.
            if (towardDark == passes) lo = mid; else hi = mid;
        }
        baseLch = baseLch with { L = towardDark ? lo : hi };
        double step = towardDark ? -0.002d : 0.002d;
        uint candidate = BravelyOKLab.Hex(baseLch);
        // If the bisected value still fails, L steps 0.002 further. The 500 steps span the whole 0
        // to 1 range, and reaching either end returns black or white.
        for (int safety = 0; BravelyContrast.Ratio(candidate, ground) < floor && safety < 500; safety++) {
            baseLch = baseLch with { L = baseLch.L + step };
            if (baseLch.L <= 0d) return 0x000000;
            if (baseLch.L >= 1d) return 0xffffff;
            candidate = BravelyOKLab.Hex(baseLch);
        }
        return candidate;
    }
    private static uint Derive(uint accent, double floor) {
        const uint lightInkGround = 0xd4d4d4;
        var baseLch = BravelyOKLab.FromHex(accent);
        // Searches below the accent's own L for the highest L that reaches the floor against the
        // fixed 0xd4d4d4 ground.
        double lo = 0d, hi = baseLch.L;
        for (int i = 0; i < 40; i++) {
            double mid = (lo + hi) / 2d;
            if (BravelyContrast.Ratio(BravelyOKLab.Hex(baseLch with { L = mid }), lightInkGround) >= floor)
                lo = mid;
            else
                hi = mid;
        }
        baseLch = baseLch with { L = lo };
        uint candidate = BravelyOKLab.Hex(baseLch);
        // L then drops 0.002 per step, at most 80 steps or 0.16 in total, until the ladder check
        // passes. The last candidate is returned even if it still fails.
        for (int safety = 0; BravelyContrast.WorstOnLightLadder(candidate) < floor && safety < 80; safety++) {
            baseLch = baseLch with { L = baseLch.L - 0.002 };
            if (baseLch.L <= 0d)
                return 0x000000;
            candidate = BravelyOKLab.Hex(baseLch);
        }
        return candidate;
    }
}
