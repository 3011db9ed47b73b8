using System;
using System.Runtime.InteropServices;
using SkiaSharp;
using TerminalTags.Platform.X11;
using TerminalTags.Tagging;

namespace TerminalTags.Overlay;

/// <summary>
/// One tag badge: a rounded, anti-aliased overlay window anchored above its target window.
///
/// The pill is drawn premultiplied BGRA with Skia (with a drop shadow when the server
/// supports alpha), then handed to the X server with PutImage. The window is
/// override-redirect, placed and stacked relative to its target.
/// </summary>
public sealed class TagOverlay : IDisposable
{
    /// <summary>Gap between the pill and the target window's top edge.</summary>
    private const int GapAboveWindow = 2;
    /// <summary>How far a drop-in pill sits below the target window's top edge.</summary>
    private const int InsideOffsetY = 4;
    /// <summary>The floor on the pill's width when it is capped to a narrow target.</summary>
    private const int AbsoluteMinWidth = 44;

    private readonly X11Interop _x11;
    private readonly Tag _tag;
    /// <summary>Returns the current style each time, so the pill picks up style changes
    /// without being told.</summary>
    private readonly Func<OverlayStyle> _style;
    private IntPtr _overlayWindow;
    // Pill (drawn) size and window (drawn + drop-shadow margin) size, distinct so the
    // drop shadow has room outside the pill without shifting its position.
    private int _pillW;
    private int _pillH;
    private int _winW;
    private int _winH;
    private int _pad;
    // Last known target width, so a label edit re-measures WITHOUT waiting for a move.
    private int _targetWidth;
    private int _renderedW;
    private int _renderedH;
    /// <summary>
    /// -1000 parks the window off-screen until the first Reposition; _lastX/_lastY also let Render
    /// resize in place before any move has happened.
    /// </summary>
    private int _lastX = -1000;
    private int _lastY = -1000;
    /// <summary>
    /// Tracks whether this overlay mapped the window, so Hide and Reposition never unmap or map
    /// twice.
    /// </summary>
    private bool _mapped;
    private bool _disposed;

    // --- Inline label editor. Single-line, in-process. ---
    private bool _editing;
    private string _editText = string.Empty;
    private int _caret;
    private bool _selectAll;
    /// <summary>Tags are window sticker labels, not notes — keeps the pill on one line.</summary>
    private const int MaxLabelLength = 40;
    /// <summary>Shown faded and unselectable, so it can never be mistaken for the name.</summary>
    private const string EditPlaceholder = "Label...";
    /// <summary>
    /// Whether the overlay has already been raised during the current edit. Reset by
    /// BeginEdit / EndEdit, so each edit session raises exactly once.
    /// </summary>
    private bool _editRaised;

    public Tag Tag => _tag;
    public bool IsEditing => _editing;
    public string EditText => _editText;
    public IntPtr OverlayWindow => _overlayWindow;

    public TagOverlay(X11Interop x11, Tag tag, Func<OverlayStyle>? style = null)
    {
        // Both collaborators are required; the style delegate alone may be null and falls back to
        // the default style.
        _x11 = x11 ?? throw new ArgumentNullException(nameof(x11));
        _tag = tag ?? throw new ArgumentNullException(nameof(tag));
        _style = style ?? (() => OverlayStyle.Default);
    }

    public void Attach()
    {
        // A tag with no target window has nothing to anchor to, so Attach does nothing and the
        // window is never created.
        if (_disposed || _tag.TargetXid == IntPtr.Zero) return;

        if (_overlayWindow == IntPtr.Zero)
        {
            // Alpha (ARGB visual) gives the pill its rounded, anti-aliased edge and the
            // drop shadow; without it there's no transparency to composite into —
            // so no padding either, else the margin shows outside the pill.
            _pad = _x11.SupportsAlpha ? OverlayStyle.ShadowPad : 0;
            var style = _style();
            // Target width 0 means no cap yet, so the first size follows the label alone until
            // Reposition supplies the target's width.
            var pill = MeasurePill(style, 0);
            _pillW = pill.W; _pillH = pill.H;
            _winW = pill.W + _pad * 2;
            _winH = pill.H + _pad * 2;
            // Create FROM the tag color, so the window shows the tag's background
            // before the first PutImage lands.
            uint bg = TagPalette.ToXPixel(_tag.BgColor);
            // Created at -1000,-1000 so nothing flashes at the origin before Reposition places it.
            _overlayWindow = _x11.CreateOverrideRedirectWindow(-1000, -1000, _winW, _winH, bg, true);
            // Creation failure leaves the handle zero, and every later call is then a no-op.
            if (_overlayWindow == IntPtr.Zero) return;
        }

        Reposition(forceRestack: false);
        // Inks only when the drawn size differs from the window size, so a re-Attach at an
        // unchanged size skips the redraw.
        if (_renderedW != _winW || _renderedH != _winH) Render();
    }

    /// <summary>
    /// Re-measure and re-anchor. Width follows the LABEL (this is what makes the
    /// pill stretch and shrink as the name is edited), clamped to the target's
    /// width so it never reaches past the right edge. Only re-inks when the
    /// pill actually changed size. A pill whose target has no room above it
    /// drops inside its top instead.
    /// </summary>
    public void Reposition(bool forceRestack = false)
    {
        if (_disposed || _overlayWindow == IntPtr.Zero || _tag.TargetXid == IntPtr.Zero) return;

        // A target whose geometry can't be read is treated as gone, so the pill hides rather than
        // staying at a stale spot.
        if (!_x11.GetGeometry(_tag.TargetXid, out var geo))
        {
            Hide();
            return;
        }
        _targetWidth = geo.Width;

        var style = _style();
        var pill = MeasurePill(style, geo.Width);
        // Centered over the target; when the pill is capped to the target's width this is geo.X,
        // e.g. width 300 and pill 120 gives geo.X + 90.
        int panelX = geo.X + (geo.Width - pill.W) / 2;
        int panelY = geo.Y - pill.H - GapAboveWindow;

        // No room above the target: drop the pill inside its top edge instead.
        if (panelY < _x11.GetWorkAreaTop()) panelY = geo.Y + InsideOffsetY;

        // The window rect carries the pad as a margin around the pill (drop shadow).
        bool sizeChanged = pill.W != _pillW || pill.H != _pillH;
        _pillW = pill.W; _pillH = pill.H;
        _winW = pill.W + _pad * 2;
        _winH = pill.H + _pad * 2;
        int winX = panelX - _pad, winY = panelY - _pad;
        // Moved every call, even with the size unchanged, because the target may have moved.
        _x11.MoveResizeWindow(_overlayWindow, winX, winY, _winW, _winH);
        _lastX = winX; _lastY = winY;
        // Inks before the occlusion check, so a hidden pill already shows its new size when it is
        // mapped again.
        if (sizeChanged) RenderCore(style);

        // Occlusion is ignored while editing, so the pill being typed into never disappears under
        // another window.
        if (!_editing && _x11.IsOccludedByHigherWindow(_tag.TargetXid, new X11Rect(winX, winY, _winW, _winH)))
        {
            Hide();
            return;
        }
        bool justMapped = !_mapped;
        if (_editing)
        {
            // One raise per edit session is enough.
            if (!_editRaised)
            {
                _x11.RaiseWindow(_overlayWindow);
                _editRaised = true;
            }
        }
        else if (forceRestack || justMapped)
        {
            // Outside editing, restacking happens only on request or when first mapped, which
            // avoids restacking on every move.
            _x11.StackOverlayAboveTarget(_overlayWindow, _tag.TargetXid);
        }
        // Mapping comes after stacking, so the window first appears already in place above its
        // target.
        if (justMapped) { _x11.MapWindow(_overlayWindow); _mapped = true; }
        _x11.Flush();
    }

    public void Render()
    {
        if (_disposed || _overlayWindow == IntPtr.Zero) return;
        var style = _style();
        var pill = MeasurePill(style, _targetWidth);
        if (pill.W != _pillW || pill.H != _pillH)
        {
            _pillW = pill.W; _pillH = pill.H;
            _winW = pill.W + _pad * 2;
            _winH = pill.H + _pad * 2;
            // Keeps the last position and changes only the size; the anchor is fixed on the next
            // Reposition.
            _x11.MoveResizeWindow(_overlayWindow, _lastX, _lastY, _winW, _winH);
        }
        RenderCore(style);
        _x11.Flush();
    }

    public void Hide()
    {
        if (_overlayWindow != IntPtr.Zero && _mapped)
        {
            _x11.HideWindow(_overlayWindow);
            _mapped = false;
        }
    }

    // --- Hit testing ------------------------------------------------------

    public TagClickAction HitTest(int x, int y)
    {
        var style = _style();
        // Hit coordinates are in PANEL space; the window is the panel plus the shadow pad.
        int ax = x - _pad, ay = y - _pad;
        // Clicks on the shadow margin or outside the pill do nothing.
        if (ax < 0 || ay < 0 || ax >= _pillW || ay >= _pillH) return TagClickAction.None;
        // Same close-zone edge as the drawn close glyph: the close width plus a 6px right margin.
        int closeLeft = _pillW - style.CloseSize - OverlayStyle.CloseMargin;
        if (ax >= closeLeft) return TagClickAction.Remove;
        // The color-cycle zone is everything left of TextX - 2.
        if (ax < style.TextX - 2) return TagClickAction.CycleColor;
        return TagClickAction.EditLabel;
    }

    // --- Label editor -----------------------------------------------------

    public void BeginEdit()
    {
        _editRaised = false;
        _editing = true;
        // Editing works on a copy; the tag's label is untouched until the caller saves.
        _editText = _tag.Label ?? string.Empty;
        _caret = _editText.Length;
        // An existing name starts fully selected, so the first keystroke replaces it; an empty one
        // has nothing to select.
        _selectAll = _editText.Length > 0;
    }

    public void EndEdit()
    {
        _editing = false;
        _editRaised = false;
        _editText = string.Empty;
        _caret = 0;
        _selectAll = false;
    }

    public bool EditInsert(string? text)
    {
        if (!_editing || string.IsNullOrEmpty(text)) return false;
        // Typing over a select-all replaces the whole label before the length limit is applied.
        if (_selectAll) { _editText = string.Empty; _caret = 0; _selectAll = false; }
        int room = MaxLabelLength - _editText.Length;
        if (room <= 0) return false;
        // Pasted text is cut to the remaining room, e.g. 35 chars held plus a 10-char paste keeps
        // 5.
        string add = text.Length > room ? text[..room] : text;
        _editText = _editText.Insert(_caret, add);
        _caret += add.Length;
        return true;
    }

    public bool EditBackspace()
    {
        if (!_editing) return false;
        // With everything selected, one Backspace clears the whole label.
        if (_selectAll && _editText.Length > 0) { _editText = string.Empty; _caret = 0; _selectAll = false; return true; }
        _selectAll = false;
        if (_caret <= 0) return false;
        _editText = _editText.Remove(_caret - 1, 1);
        _caret--;
        return true;
    }

    public bool EditDelete()
    {
        if (!_editing) return false;
        if (_selectAll && _editText.Length > 0) { _editText = string.Empty; _caret = 0; _selectAll = false; return true; }
        _selectAll = false;
        if (_caret >= _editText.Length) return false;
        _editText = _editText.Remove(_caret, 1);
        return true;
    }

    public bool EditMoveCaret(int direction, bool toStart = false, bool toEnd = false)
    {
        if (!_editing) return false;
        int before = _caret;
        bool sel = _selectAll;
        _selectAll = false;
        _caret = toStart ? 0 : toEnd ? _editText.Length : Math.Clamp(_caret + direction, 0, _editText.Length);
        // Reports a change when the selection was dropped even if the caret stayed put, so the
        // caller still redraws.
        return _caret != before || sel;
    }

    // --- Rendering --------------------------------------------------------

    /// <summary>The label the pill is showing right now: the draft while editing, else the tag's name, else nothing.</summary>
    private string CurrentLabel => _editing ? _editText : (_tag.Label ?? string.Empty);

    /// <summary>
    /// The pill's logical size for the current label. <paramref name="targetWidth"/> only
    /// CAPS the width — an over-long name is clipped; it never stretches the pill.
    /// </summary>
    private (int W, int H) MeasurePill(OverlayStyle style, int targetWidth)
    {
        int h = style.Height;
        string label = CurrentLabel;
        float labelWidth = 0;
        if (label.Length > 0)
        {
            using var font = new SKFont(style.LabelTypeface, style.FontSize);
            labelWidth = font.MeasureText(label);
        }
        int w = Math.Max(style.MinWidth, (int)Math.Ceiling(labelWidth) + style.WidthPad);
        if (_editing) w += 3;                         // the caret needs room past the last letter
        // The cap never goes below 44px, so on a target narrower than 44 the pill can be wider
        // than the target.
        if (targetWidth > 0 && w > targetWidth) w = Math.Max(AbsoluteMinWidth, targetWidth);
        return (w, h);
    }

    private void RenderCore(OverlayStyle style)
    {
        if (_disposed || _overlayWindow == IntPtr.Zero) return;
        using var bmp = RenderBadge(style, _pillW, _pillH);
        var bgra = ExtractBgra(bmp, out int stride);
        // The full window, shadow margin included, is sent, since the bitmap is window-sized.
        _x11.PutBgraImage(_overlayWindow, bgra, _winW, _winH, stride);
        _renderedW = _winW;
        _renderedH = _winH;
    }

    private SKBitmap RenderBadge(OverlayStyle style, int pillW, int pillH)
    {
        int windowW = pillW + _pad * 2;
        int windowH = pillH + _pad * 2;
        // Premultiplied BGRA matches the byte order handed to PutBgraImage.
        var bmp = new SKBitmap(new SKImageInfo(windowW, windowH, SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(bmp);
        canvas.Clear(SKColors.Transparent);

        TagPalette.TryParseHex(_tag.BgColor, out byte bgR, out byte bgG, out byte bgB);
        // Alpha 242 leaves the fill slightly translucent on an ARGB visual.
        var fill = new SKColor(bgR, bgG, bgB, OverlayStyle.BackgroundAlpha);
        TagPalette.TryParseHex(_tag.TextColor, out byte fgR, out byte fgG, out byte fgB);
        var ink = new SKColor(fgR, fgG, fgB, 255);

        // The pill lives in the middle of the window; the pad around it is the drop shadow's canvas.
        var r = new SKRect(_pad, _pad, _pad + pillW, _pad + pillH);
        float radius = style.CornerRadius;

        using var fillPaint = new SKPaint { Color = fill, IsAntialias = true, Style = SKPaintStyle.Fill };
        // No shadow without the alpha padding to draw it into.
        if (_pad > 0) fillPaint.ImageFilter = SKImageFilter.CreateDropShadow(0, 2, 3, 3, new SKColor(0, 0, 0, 100));
        canvas.DrawRoundRect(r, radius, radius, fillPaint);

        // Status dot: the tag's ink color at low alpha.
        using var dotPaint = new SKPaint { Color = ink.WithAlpha(OverlayStyle.DotAlpha), IsAntialias = true, Style = SKPaintStyle.Fill };
        float dotR = style.DotSize / 2f;
        canvas.DrawCircle(_pad + OverlayStyle.DotX + dotR, _pad + pillH / 2f, dotR, dotPaint);

        string label = CurrentLabel;
        if (label.Length > 0 || _editing)
        {
            using var labelFont = new SKFont(style.LabelTypeface, style.FontSize);
            using var labelPaint = new SKPaint { Color = ink, IsAntialias = true };

            labelFont.GetFontMetrics(out var lm);
            // Ascent is negative in Skia metrics, so this puts the text's vertical midpoint at the
            // pill's center.
            float labelBaseY = _pad + (pillH - (lm.Ascent + lm.Descent)) / 2f;

            // The placeholder is drawn OUTSIDE the editable buffer -- it must never get saved as the tag's name.
            float labelX = _pad + style.TextX;
            // The text slot ends 4px before the close hit zone.
            float slotR = _pad + pillW - style.CloseSize - OverlayStyle.CloseMargin - 4;

            float caretX = _editing && _caret > 0 ? labelFont.MeasureText(label.Substring(0, _caret)) : 0;
            float scroll = 0;
            if (_editing)
            {
                float textW = slotR - labelX - 2;
                // Scrolls only when the caret passes the slot's right edge; the caret then sits
                // exactly at that edge.
                if (caretX > textW) scroll = caretX - textW;    // keep the caret visible and flush at the edge
            }

            // Clip to the slot so neither the idle clamp nor the editor scroll touches the close glyph.
            canvas.Save();
            canvas.ClipRect(new SKRect(labelX, _pad, slotR, _pad + pillH));

            if (_editing && _selectAll && label.Length > 0)
            {
                float selW = labelFont.MeasureText(label);
                using var selBg = new SKPaint { Color = ink.WithAlpha(48), IsAntialias = true, Style = SKPaintStyle.Fill };
                canvas.DrawRect(new SKRect(labelX - scroll, labelBaseY + lm.Ascent - 1, labelX - scroll + selW, labelBaseY + lm.Descent + 1), selBg);
            }
            if (label.Length > 0)
            {
                canvas.DrawText(label, labelX - scroll, labelBaseY, SKTextAlign.Left, labelFont, labelPaint);
            }
            else if (_editing)
            {
                using var hintPaint = new SKPaint { Color = ink.WithAlpha(127), IsAntialias = true };
                // Drawn with no scroll; an empty draft has none.
                canvas.DrawText(EditPlaceholder, labelX, labelBaseY, SKTextAlign.Left, labelFont, hintPaint);
            }
            if (_editing)
            {
                float caretPos = labelX - scroll + caretX;
                using var caretPaint = new SKPaint { Color = ink, IsAntialias = false, Style = SKPaintStyle.Fill };
                canvas.DrawRect(new SKRect(caretPos, labelBaseY + lm.Ascent, caretPos + 1.5f, labelBaseY + lm.Descent), caretPaint);
            }
            canvas.Restore();
        }

        // Close glyph, centered in the close zone.
        using var closeFont = new SKFont(OverlayStyle.CloseTypeface, OverlayStyle.CloseFontSize);
        using var closePaint = new SKPaint { Color = ink.WithAlpha(OverlayStyle.CloseAlpha), IsAntialias = true };
        closeFont.GetFontMetrics(out var cm);
        float closeCenterX = _pad + pillW - OverlayStyle.CloseMargin - style.CloseSize / 2f;
        float closeBaseY = _pad + (pillH - (cm.Ascent + cm.Descent)) / 2f;
        // Horizontal center of the close zone that HitTest maps to Remove.
        canvas.DrawText("×", closeCenterX, closeBaseY, SKTextAlign.Center, closeFont, closePaint);

        if (_editing)
        {
            // A border around the pill marks editing mode.
            using var border = new SKPaint { Color = ink.WithAlpha(190), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1.5f };
            // Inset by half the 1.5px stroke so the border stays inside the pill's edge.
            canvas.DrawRoundRect(new SKRect(_pad + 0.75f, _pad + 0.75f, _pad + pillW - 0.75f, _pad + pillH - 0.75f), radius, radius, border);
        }

        canvas.Flush();
        return bmp;
    }

    /// <summary>Copy out the bitmap's pixels with its actual row stride.</summary>
    private static byte[] ExtractBgra(SKBitmap bitmap, out int stride)
    {
        stride = bitmap.RowBytes;
        int total = stride * bitmap.Height;
        var result = new byte[total];
        // Copies stride times height bytes, so the row padding Skia adds is kept and the stride
        // must travel with it.
        Marshal.Copy(bitmap.GetPixels(), result, 0, total);
        return result;
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first, so later calls to any public method return early.
        _disposed = true;
        if (_overlayWindow != IntPtr.Zero)
        {
            _x11.DestroyWindow(_overlayWindow);
            _overlayWindow = IntPtr.Zero;
        }
    }
}
