using System;

namespace TerminalTags.Onboarding;

/// <summary>
/// The work-area source chain's fall-through: the work area of the window's monitor; with
/// that unavailable, the first monitor's; then the window's own size.
/// </summary>
public static class WorkAreaChoice
{
    /// <summary>
    /// The first probe that yields a positive area wins; a probe that throws or yields none
    /// falls through to the next.
    /// </summary>
    public static (double Width, double Height) Choose(
        Func<(int W, int H)?> windowMonitor,
        Func<(int W, int H)?> firstMonitor,
        Func<(int W, int H)> windowSize)
    {
        // Only a probe with both sides positive wins; a null, zero or negative area falls through
        // like a throw.
        foreach (Func<(int W, int H)?> probe in new[] { windowMonitor, firstMonitor })
        {
            try
            {
                if (probe() is { W: > 0, H: > 0 } area) return (area.W, area.H);
            }
            catch { /* keep falling through */ }
        }

        try
        {
            (int w, int h) = windowSize();
            // The window's own size is used unchecked, so zero or negative values pass through; a
            // throw gives (0, 0).
            return (w, h);
        }
        catch { return (0, 0); }
    }
}
