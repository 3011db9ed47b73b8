using System.Runtime.CompilerServices;
using BravelyAccount.Onboarding;

namespace TerminalTags.Gtk;

/// <summary>
/// A rectangular fill covering exactly one rounded-spotlight corner outside the cutout.
/// </summary>
internal readonly record struct SpotlightCornerFill(
    double CornerX,
    double CornerY,
    double CenterX,
    double CenterY,
    double Radius)
{
    /// <summary>
    /// Angle from the arc center straight toward the corner's row, so it is always +π/2 or -π/2
    /// depending on whether the corner lies below or above the center.
    /// </summary>
    public double StartAngle => Math.Atan2(CornerY - CenterY, 0);

    /// <summary>
    /// Shortest arc from the rectangle corner back to its side. The sign carries
    /// direction, so the same geometry works for all four corners.
    /// </summary>
    public double Sweep
    {
        get
        {
            // Angle toward the corner's column (0 or π) minus the start angle; the two wraps fold
            // the result into (-π, π], so each corner gets a quarter-turn of ±π/2.
            var rawSweep = Math.Atan2(0, CornerX - CenterX) - StartAngle;
            if (rawSweep > Math.PI) rawSweep -= Math.PI * 2;
            if (rawSweep <= -Math.PI) rawSweep += Math.PI * 2;
            return rawSweep;
        }
    }

    /// <summary>
    /// True only inside the corner's bounding square and strictly outside the circle, i.e. in the
    /// dimmed wedge; points on the arc itself count as uncovered.
    /// </summary>
    public bool Covers(double x, double y)
    {
        var withinRect = x >= Math.Min(CornerX, CenterX) && x <= Math.Max(CornerX, CenterX)
            && y >= Math.Min(CornerY, CenterY) && y <= Math.Max(CornerY, CenterY);
        var dx = x - CenterX;
        var dy = y - CenterY;
        return withinRect && dx * dx + dy * dy > Radius * Radius;
    }
}

/// <summary>
/// Platform-free translation of an anchor frame into drawable corner fills,
/// so the geometry can be verified without a toolkit.
/// </summary>
internal static class RoundedSpotlightGeometry
{
    public static IReadOnlyList<SpotlightCornerFill> Fills(
        AnchorRect anchor,
        double controlCornerRadius,
        double containerWidth,
        double containerHeight)
    {
        // An empty anchor or a zero-sized container yields no fills, and the painter then draws
        // nothing.
        if (anchor.IsEmpty || containerWidth <= 0 || containerHeight <= 0)
            return Array.Empty<SpotlightCornerFill>();

        // The cutout is grown by 8 on each side so the spotlight leaves a margin around the
        // control; the same expansion is passed on so the corner radius can account for it.
        var expansion = 8d;
        var inflated = anchor.Inflated(expansion);
        // Clamping keeps the fills inside the drawing area when the control touches or overflows
        // an edge.
        var x = Math.Clamp(inflated.X, 0, containerWidth);
        var y = Math.Clamp(inflated.Y, 0, containerHeight);
        var right = Math.Clamp(inflated.Right, 0, containerWidth);
        var bottom = Math.Clamp(inflated.Bottom, 0, containerHeight);
        var radius = GuidedSpotlightGeometry.Corners(
            x, y, right, bottom, controlCornerRadius, expansion).Radius;
        // A non-positive radius means square corners, so there is nothing to fill outside the
        // native scrim.
        if (radius <= 0)
            return Array.Empty<SpotlightCornerFill>();

        // Order is top-left, top-right, bottom-left, bottom-right; each center is inset by the
        // radius toward the rectangle's inside.
        return new[]
        {
            new SpotlightCornerFill(x, y, x + radius, y + radius, radius),
            new SpotlightCornerFill(right, y, right - radius, y + radius, radius),
            new SpotlightCornerFill(x, bottom, x + radius, bottom - radius, radius),
            new SpotlightCornerFill(right, bottom, right - radius, bottom - radius, radius)
        };
    }
}
