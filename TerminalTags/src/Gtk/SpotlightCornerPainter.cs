/*
 * Paints the rounded corners of a spotlight cutout on a DrawingArea layered over a GTK overlay.
 * Show and Hide are posted through UiDispatcher; they store or clear the anchor and attach or
 * detach the canvas. Draw reads that stored state on each redraw and gets the corner fills from
 * RoundedSpotlightGeometry, sized to the canvas.
 */
using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gdk;
using Gtk;

namespace TerminalTags.Gtk;

/// <summary>
/// GTK presentation adapter for <see cref="RoundedSpotlightGeometry"/>.
/// Only the four corner fills are drawn; the native scrim overlay below
/// remains responsible for all normal dimming.
/// </summary>
internal sealed class SpotlightCornerPainter : ISpotlightCornerPainter
{
    private readonly global::Gtk.Overlay _overlay;
    private readonly DrawingArea _canvas;
    private readonly Func<double> _scrimOpacity;
    private AnchorRect? _anchor;
    private double _controlCornerRadius;

    public SpotlightCornerPainter(global::Gtk.Overlay overlay, Func<double> scrimOpacity)
    {
        _overlay = overlay;
        _scrimOpacity = scrimOpacity;
        _canvas = DrawingArea.New();
        // Turning off targeting and focus lets pointer events and focus go to the widgets beneath
        // the canvas.
        _canvas.CanTarget = false;
        _canvas.Focusable = false;
        _canvas.Halign = Align.Fill;
        _canvas.Valign = Align.Fill;
        _canvas.SetDrawFunc(Draw);
    }

    public void Show(AnchorRect anchor, double controlCornerRadius) =>
        UiDispatcher.Post(() =>
        {
            _anchor = anchor;
            _controlCornerRadius = controlCornerRadius;
            try
            {
                // The parent check stops repeated Show calls from adding the canvas twice, so
                // later calls only update the state and redraw.
                if (_canvas.GetParent() == null) _overlay.AddOverlay(_canvas);
                _canvas.QueueDraw();
            }
            catch { /* native walkthrough intentionally degrades to scrim-only */ }
        });

    public void Hide() => UiDispatcher.Post(() =>
    {
        _anchor = null;
        try
        {
            // Hide with no earlier Show only clears the anchor.
            if (_canvas.GetParent() != null) _overlay.RemoveOverlay(_canvas);
        }
        catch { }
    });

    private void Draw(DrawingArea area, Cairo.Context cr, int width, int height)
    {
        // Once Hide clears the anchor, any redraw still pending paints nothing.
        if (_anchor is not { } anchor) return;
        var fills = RoundedSpotlightGeometry.Fills(
            anchor, _controlCornerRadius, width, height);
        if (fills.Count == 0) return;

        foreach (var fill in fills)
        {
            // Each corner is its own closed subpath, so the single Fill below paints all four at
            // once.
            cr.NewSubPath();
            cr.MoveTo(fill.CornerX, fill.CornerY);
            cr.LineTo(fill.CenterX, fill.CornerY);
            // The explicit path direction preserves each corner's computed
            // sweep instead of drawing cairo's usually-shortest path.
            if (fill.Sweep > 0)
                cr.Arc(fill.CenterX, fill.CenterY, fill.Radius,
                    fill.StartAngle, fill.StartAngle + fill.Sweep);
            else
                cr.ArcNegative(fill.CenterX, fill.CenterY, fill.Radius,
                    fill.StartAngle, fill.StartAngle + fill.Sweep);
            cr.ClosePath();
        }
        // The opacity is read again on every draw, so the corners follow the current value.
        cr.SetSourceRgba(0, 0, 0, _scrimOpacity());
        cr.Fill();
    }
}
