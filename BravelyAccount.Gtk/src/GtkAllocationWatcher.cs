/*
 * Polls a measured size and calls the apply callback only when that size is positive and differs
 * from the last applied size by at least 0.5 in either dimension. The caller drives it by calling
 * Tick repeatedly.
 */
using System;

namespace BravelyAccountGtk;

internal sealed class GtkAllocationWatcher
{
    private readonly Func<(double Width, double Height)> _measure;
    private readonly Action<double, double> _apply;
    private double _width;
    private double _height;

    internal GtkAllocationWatcher(
        Func<(double Width, double Height)> measure,
        Action<double, double> apply,
        double width = 0,
        double height = 0)
    {
        _measure = measure ?? throw new ArgumentNullException(nameof(measure));
        _apply = apply ?? throw new ArgumentNullException(nameof(apply));
        _width = width;
        _height = height;
    }

    /// True only for a real size change, so the follow-up layout ticks fall silent.
    internal bool Tick()
    {
        var (width, height) = _measure();
        // Non-positive sizes leave the stored size untouched.
        if (width <= 0 || height <= 0) { return false; }
        if (Same(width, _width) && Same(height, _height)) { return false; }
        _width = width;
        _height = height;
        _apply(width, height);
        return true;
    }

    /// <summary>
    /// Against a stored 100.0, a width of 100.3 counts as the same and 100.6 counts as a change.
    /// </summary>
    private static bool Same(double a, double b) => Math.Abs(a - b) < 0.5;
}
