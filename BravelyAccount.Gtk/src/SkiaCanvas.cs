using Cairo;
using Gtk;
using SkiaSharp;
using GObject;

namespace BravelyAccountGtk;

// DrawingArea subclass that renders a Skia frame into a Cairo surface.
// Call QueueRender() to schedule a redraw.
public sealed class SkiaCanvas : Gtk.DrawingArea
{
    // Set this delegate to paint the canvas each frame.
    public Action<SKCanvas, int, int>? RenderFrame { get; set; }

    /// <summary>
    /// Cached between frames and reused while the widget size stays the same; freed on unrealize
    /// and rebuilt on the next draw.
    /// </summary>
    private SKBitmap?   _bitmap;
    private int         _bmpW, _bmpH;

    public SkiaCanvas()
    {
        Hexpand = true;
        Vexpand = true;
        SetDrawFunc(Draw);
        OnUnrealize += (_, _) =>
        {
            _bitmap?.Dispose();
            _bitmap = null;
        };
    }

    public void QueueRender() => QueueDraw();

    private void Draw(Gtk.DrawingArea area, Context cr, int width, int height)
    {
        // A zero-sized area or an unset delegate paints nothing, so whatever Cairo already shows
        // is left as it is.
        if (width <= 0 || height <= 0 || RenderFrame is null)
            return;

        // Reallocate the bitmap only when dimensions change.
        if (_bitmap is null || _bmpW != width || _bmpH != height)
        {
            _bitmap?.Dispose();
            _bitmap = new SKBitmap(new SKImageInfo(width, height,
                SKColorType.Bgra8888, SKAlphaType.Premul));
            _bmpW = width;
            _bmpH = height;
        }

        // Skia rasterize into the SKBitmap.
        using (var skCanvas = new SKCanvas(_bitmap))
        {
            // The bitmap is reused, so it must be cleared each frame or the previous frame's
            // pixels would show through.
            skCanvas.Clear(SKColors.Transparent);
            RenderFrame(skCanvas, width, height);
            skCanvas.Flush();
        }

        // Bulk-copy SKBitmap -> Cairo surface, row by row to handle stride
        // mismatches between the two backends.
        BlitToCairo(cr, _bitmap, width, height);
    }

    private static void BlitToCairo(Context cr, SKBitmap bitmap, int width, int height)
    {
        // Bgra8888 premultiplied matches Cairo's Argb32 byte order on little-endian hosts, so rows
        // copy without swizzling.
        using var surface = new ImageSurface(Format.Argb32, width, height);

        Span<byte> dest   = surface.GetData();
        int        destStride = surface.Stride;
        Span<byte> src    = bitmap.GetPixelSpan();
        int        srcStride  = bitmap.RowBytes;

        // Copy min(destStride, srcStride) bytes per row; Cairo stride is always >= width*4.
        int bytesPerRow = Math.Min(srcStride, destStride);
        // Each row starts at its own stride offset; using width*4 as the offset would skew the
        // image when either stride is padded.
        for (int y = 0; y < height; y++)
            src.Slice(y * srcStride, bytesPerRow)
                .CopyTo(dest.Slice(y * destStride, bytesPerRow));

        // Required after writing the raw buffer so Cairo drops any cached copy before it is
        // painted.
        surface.MarkDirty();
        cr.SetSourceSurface(surface, 0, 0);
        cr.Paint();
        surface.Flush();
    }
}
