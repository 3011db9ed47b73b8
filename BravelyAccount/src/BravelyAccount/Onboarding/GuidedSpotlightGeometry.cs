using System;
using System.Collections.Generic;

namespace BravelyAccount.Onboarding;

/// <summary>
/// Pure decisions behind the guided spotlight: where the progress card sits, and
/// how the spotlight's rounded corners are cut.
///
/// Everything takes plain coordinates, so any caller can compute without referencing
/// a UI framework.
/// </summary>
public static class GuidedSpotlightGeometry
{
    /// <summary>The gap between an anchor's outline and the spotlight, and between the anchor and the card.</summary>
    public const double DefaultClearance = 12;

    /// <summary>The gap kept between the card and the edge of the window, so it never crops off.</summary>
    public const double DefaultMargin = 12;

    private const double Epsilon = 0.01;

    /// <summary>
    /// Builds the four square corner cuts for a rounded rectangle. The cut is the
    /// anchor's corner radius plus the padding, capped at half the rectangle's width
    /// and height; a non-positive radius or an empty rectangle gives no cut at all.
    /// </summary>
    public static CornerCut Corners(
        double left, double top, double right, double bottom,
        double anchorCornerRadius, double padding)
    {
        // A square anchor gets no cut even when the padding is positive. The padding only enlarges
        // a cut that already exists.
        if (anchorCornerRadius <= 0)
            return new CornerCut(0, AnchorRect.Empty, AnchorRect.Empty, AnchorRect.Empty, AnchorRect.Empty);

        var width = Math.Max(0, right - left);
        var height = Math.Max(0, bottom - top);

        // The cut is capped at half the smaller side. For example, radius 8 and padding 12 on a
        // 30×100 rectangle give min(20, 15) = 15.
        var cut = Math.Min(
            anchorCornerRadius + Math.Max(0, padding),
            Math.Min(width / 2, height / 2));

        // NaN coordinates would otherwise flow through Min and produce NaN corner rects.
        if (double.IsNaN(cut) || cut < 0)
            cut = 0;

        if (cut == 0)
            return new CornerCut(0, AnchorRect.Empty, AnchorRect.Empty, AnchorRect.Empty, AnchorRect.Empty);

        return new CornerCut(
            cut,
            new AnchorRect(left, top, cut, cut, 0),
            new AnchorRect(right - cut, top, cut, cut, 0),
            new AnchorRect(left, bottom - cut, cut, cut, 0),
            new AnchorRect(right - cut, bottom - cut, cut, cut, 0));
    }

    /// <summary>
    /// Places the progress card.
    ///
    /// <paramref name="anchor"/> is where the guided figure sits; the card prefers to
    /// sit clearly beside it, trying another side when that would run off the
    /// window. <paramref name="keepClear"/> lists other figures that the card must not
    /// land on. Least overlap is only the fallback, for a window too small to hold the
    /// card clear of those figures.
    /// </summary>
    public static CardPlacement PlaceCard(
        double windowWidth, double windowHeight,
        double cardWidth, double cardHeight,
        AnchorRect? anchor,
        IReadOnlyList<AnchorRect> keepClear = null,
        double clearance = DefaultClearance,
        double margin = DefaultMargin)
    {
        cardWidth = Math.Max(0, cardWidth);
        cardHeight = Math.Max(0, cardHeight);
        clearance = Math.Max(0, clearance);
        margin = Math.Max(0, margin);

        // Every candidate is checked against the anchor inflated by the clearance, not
        // just the anchor itself.
        var obstacles = new List<AnchorRect>();

        AnchorRect? focus = null;
        if (anchor is { IsEmpty: false } cutOut)
        {
            // The inflated anchor is both the first obstacle and the guard that sides are measured
            // from. A clearance of 12 on a 100×40 anchor at (50,50) gives (38,38) 124×64.
            focus = Inflate(cutOut, clearance);
            obstacles.Add(focus.Value);
        }

        if (keepClear is not null)
            foreach (var keep in keepClear)
                if (!keep.IsEmpty)
                    obstacles.Add(Inflate(keep, clearance));

        // Nothing to avoid gets the classic centered card.
        var centered = new CardPlacement(
            ClampTo((windowWidth - cardWidth) / 2, margin, windowWidth - margin - cardWidth),
            ClampTo((windowHeight - cardHeight) / 2, margin, windowHeight - margin - cardHeight),
            GuidedCardSide.Centered,
            Fits: cardWidth <= windowWidth - margin * 2 && cardHeight <= windowHeight - margin * 2);

        if (obstacles.Count == 0)
            return centered;

        // Without an anchor, the centered card stays as long as it clears every figure
        // and fits the window.
        if (focus is null && !OverlapsAny(centered.X, centered.Y, cardWidth, cardHeight, obstacles)
            && centered.Fits)
            return centered;

        // With no anchor, the sides are measured from the bounding box of every inflated figure.
        // The card then goes beside the whole group rather than beside one of them.
        var guard = focus ?? Union(obstacles);

        CardPlacement? best = null;
        var bestSlack = double.NegativeInfinity;

        // Prefer the side with the most room, trying below, then above, then the two
        // horizontal sides.
        foreach (var side in new[]
        {
            GuidedCardSide.Below, GuidedCardSide.Above, GuidedCardSide.Right, GuidedCardSide.Left,
        })
        {
            var slack = Slack(side, guard, cardWidth, cardHeight, windowWidth, windowHeight, margin);
            // Sides run in the fixed order Below, Above, Right, Left, and a later side replaces an
            // earlier one only when its slack is strictly greater. On a tie the earlier side wins,
            // and any side whose slack is no better than the current best is never even tried.
            if (slack <= bestSlack)
                continue;

            var placed = TryPlace(side, guard, cardWidth, cardHeight,
                windowWidth, windowHeight, margin, obstacles);
            if (placed is { } p)
            {
                best = p;
                bestSlack = slack;
            }
        }

        return best
            ?? LeastOverlap(windowWidth, windowHeight, cardWidth, cardHeight, guard, obstacles, margin);
    }

    private static AnchorRect Inflate(AnchorRect rect, double by)
        => new(rect.X - by, rect.Y - by, rect.Width + by * 2, rect.Height + by * 2, rect.CornerRadius);

    private static AnchorRect Union(IReadOnlyList<AnchorRect> rects)
    {
        // Starting from the extremes means an empty list would give an inverted rect. The list is
        // never empty here, because callers return earlier when there are no obstacles.
        double left = double.MaxValue, top = double.MaxValue;
        double right = double.MinValue, bottom = double.MinValue;

        foreach (var rect in rects)
        {
            left = Math.Min(left, rect.X);
            top = Math.Min(top, rect.Y);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }

        return new AnchorRect(left, top, right - left, bottom - top, 0);
    }

    /// <summary>How generous a side is for the card: negative means it does not fit at all.</summary>
    private static double Slack(
        GuidedCardSide side, AnchorRect focus,
        double cardWidth, double cardHeight,
        double width, double height, double margin)
    {
        // The values are the free space left beyond the guard edge after the card and margin. For
        // example, a window height of 800 with margin 12, guard bottom 600 and card height 150
        // gives 38 below.
        return side switch
        {
            GuidedCardSide.Below => height - margin - focus.Bottom - cardHeight,
            GuidedCardSide.Above => focus.Y - margin - cardHeight,
            GuidedCardSide.Right => width - margin - focus.Right - cardWidth,
            GuidedCardSide.Left => focus.X - margin - cardWidth,
            _ => 0,
        };
    }

    /// <summary>
    /// Tries one side: snaps the card to the anchor's centre along that edge, then pushes
    /// it past any other obstacle it lands on, and abandons it if what is left over does
    /// not also fit the window.
    /// </summary>
    private static CardPlacement? TryPlace(
        GuidedCardSide side, AnchorRect focus,
        double cardWidth, double cardHeight,
        double width, double height, double margin,
        IReadOnlyList<AnchorRect> obstacles)
    {
        // Below/above share the anchor's horizontal centre; right/left its vertical.
        var horizontal = side is GuidedCardSide.Below or GuidedCardSide.Above;

        var x = horizontal
            ? ClampTo(focus.X + focus.Width / 2 - cardWidth / 2, margin, width - margin - cardWidth)
            : (side == GuidedCardSide.Right ? focus.Right : focus.X - cardWidth);

        var y = horizontal
            ? (side == GuidedCardSide.Below ? focus.Bottom : focus.Y - cardHeight)
            : ClampTo(focus.Y + focus.Height / 2 - cardHeight / 2, margin, height - margin - cardHeight);

        // Push the card away from the anchor until it stops overlapping anything, keeping
        // the same side. Each pass fixes at least one collision, so a handful of passes
        // is more than enough; bailing out after that keeps this total.
        for (var pass = 0; pass <= obstacles.Count; pass++)
        {
            var collided = false;

            foreach (var obstacle in obstacles)
            {
                if (!Intersects(x, y, cardWidth, cardHeight, obstacle))
                    continue;

                collided = true;

                switch (side)
                {
                    case GuidedCardSide.Below:
                        y = Math.Max(y, obstacle.Bottom);
                        break;
                    case GuidedCardSide.Above:
                        y = Math.Min(y, obstacle.Y - cardHeight);
                        break;
                    case GuidedCardSide.Right:
                        x = Math.Max(x, obstacle.Right);
                        break;
                    default:
                        x = Math.Min(x, obstacle.X - cardWidth);
                        break;
                }
            }

            if (!collided)
                break;
        }

        // Epsilon allows rounding slack at the margins. A card ending at width - margin + 0.005
        // still counts as on screen.
        var fits = x >= margin - Epsilon
            && y >= margin - Epsilon
            && x + cardWidth <= width - margin + Epsilon
            && y + cardHeight <= height - margin + Epsilon;

        // A side can push the card past one obstacle onto another, or off the window. Either
        // outcome discards the side, so a returned placement is always clear and fully inside the
        // margins.
        if (!fits || OverlapsAny(x, y, cardWidth, cardHeight, obstacles))
            return null;

        // Only this path and a fitting centered card report Fits true. LeastOverlap always reports
        // false.
        return new CardPlacement(x, y, side, true);
    }

    /// <summary>
    /// Fallback for a window too small to hold the card clear: picks, among a few
    /// on-screen candidates, the one that overlaps the focus least, then the other
    /// obstacles least. Partial overlap here is accepted and flagged via
    /// <see cref="GuidedCardSide.Overlap"/>, so a window too small for the ideal layout
    /// still gets a usable one.
    /// </summary>
    private static CardPlacement LeastOverlap(
        double width, double height,
        double cardWidth, double cardHeight,
        AnchorRect focus, IReadOnlyList<AnchorRect> obstacles, double margin)
    {
        var maxX = width - margin - cardWidth;
        var maxY = height - margin - cardHeight;

        // Centre on the focus, kept on screen.
        var centerX = ClampTo(focus.X + focus.Width / 2 - cardWidth / 2, margin, maxX);
        var centerY = ClampTo(focus.Y + focus.Height / 2 - cardHeight / 2, margin, maxY);

        // Candidates: centred on the focus along one axis and snapped to an edge on the
        // other, then the four corners. Earlier candidates win ties.
        var lows = new[] { ClampTo(margin, margin, maxY), ClampTo(maxY, margin, maxY) };
        var lefts = new[] { ClampTo(margin, margin, maxX), ClampTo(maxX, margin, maxX) };

        var candidates = new (double X, double Y)[]
        {
            (centerX, lows[1]), (centerX, lows[0]), (lefts[1], centerY), (lefts[0], centerY),
            (lefts[0], lows[0]), (lefts[1], lows[0]), (lefts[0], lows[1]), (lefts[1], lows[1]),
        };

        var bestX = candidates[0].X;
        var bestY = candidates[0].Y;
        var bestFocus = double.MaxValue;
        var bestObstacles = double.MaxValue;

        foreach (var candidate in candidates)
        {
            var withFocus = Overlap(candidate.X, candidate.Y, cardWidth, cardHeight, focus);

            var withObstacles = 0d;
            foreach (var obstacle in obstacles)
                withObstacles += Overlap(candidate.X, candidate.Y, cardWidth, cardHeight, obstacle);

            // Overlap with the focus decides first; the other obstacles only break ties.
            withObstacles -= withFocus;

            // Equal within Epsilon counts as a tie, and ties keep the earlier candidate. For
            // example, focus overlaps of 4.000 and 4.005 are treated as equal, so the other
            // obstacles decide.
            var better = withFocus < bestFocus - Epsilon
                || (withFocus <= bestFocus + Epsilon && withObstacles < bestObstacles - Epsilon);

            if (!better)
                continue;

            bestFocus = withFocus;
            bestObstacles = withObstacles;
            bestX = candidate.X;
            bestY = candidate.Y;
        }

        return new CardPlacement(bestX, bestY, GuidedCardSide.Overlap, Fits: false);
    }

    private static bool OverlapsAny(
        double x, double y, double width, double height, IReadOnlyList<AnchorRect> rects)
    {
        foreach (var rect in rects)
            if (Intersects(x, y, width, height, rect))
                return true;

        return false;
    }

    private static bool Intersects(double x, double y, double width, double height, AnchorRect rect)
        => Overlap(x, y, width, height, rect) > Epsilon;

    private static double Overlap(double x, double y, double width, double height, AnchorRect rect)
    {
        var ox = Math.Min(x + width, rect.Right) - Math.Max(x, rect.X);
        var oy = Math.Min(y + height, rect.Bottom) - Math.Max(y, rect.Y);

        // Rects that only touch along an edge, or that are separated, give 0, so they do not count
        // as overlapping.
        return ox <= 0 || oy <= 0 ? 0 : ox * oy;
    }

    private static double ClampTo(double value, double min, double max)
    {
        // A NaN position, for example from an infinite card size, falls back to the margin instead
        // of propagating.
        if (double.IsNaN(value))
            return min;

        // A window narrower than margin*2 + card has no valid position: pin to the margin.
        return max <= min ? min : Math.Min(Math.Max(value, min), max);
    }

    /// <summary>The corner squares the spotlight re-cuts, and their size.</summary>
    public readonly record struct CornerCut(
        double Radius,
        AnchorRect TopLeft,
        AnchorRect TopRight,
        AnchorRect BottomLeft,
        AnchorRect BottomRight);

    /// <summary>Which side of the anchor the card sits on.</summary>
    public enum GuidedCardSide
    {
        Centered,
        Below,
        Above,
        Right,
        Left,

        /// <summary>
        /// No side fits: the card was placed where it overlaps the least.
        /// </summary>
        Overlap,
    }

    /// <summary>Where the card goes, and whether that leaves it clear and fully on screen.</summary>
    public readonly record struct CardPlacement(double X, double Y, GuidedCardSide Side, bool Fits);
}
