using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// Full-window scrim with a rounded spotlight hole, a callout card (dots row,
/// title, ask, optional hotkey pill, progress, Skip), and a short success
/// beat. The user acts on the real control, which sits in the cut-out hole.
/// <para/>
/// Coordinates are top-left, in this overlay's own space, for both
/// <see cref="AnchorFrame"/> and <see cref="KeepClearRects"/>.
public sealed class BravelyGuidedStepOverlay : Box
{
    /// Gap between the anchored control's edge and the spotlight hole.
    public const double SpotlightPadding = 8;

    /// Card width in pixels, and the card height assumed when measuring fails.
    private const int CardWidth = 320;
    /// <summary>
    /// Fallback for MeasureCalloutHeight when the measured natural height is zero or the
    /// measurement throws.
    /// </summary>
    private const double AssumedCardHeight = 150;

    private readonly Fixed _scrim;
    private readonly Box _paneTop, _paneBottom, _paneLeft, _paneRight;
    private readonly Box _cornerTopLeft, _cornerTopRight, _cornerBottomLeft, _cornerBottomRight;
    private double _cornerRadius;

    private readonly Box _calloutRoot;
    private readonly Box _calloutCard;
    private readonly Box _dotsRow;
    private readonly Label _progressLabel;
    private readonly Label _titleLabel;
    private readonly Label _askLabel;
    private readonly Label _hotkeyLabel;
    private readonly Button _skip;

    private readonly Box _beat;
    private readonly Label _beatLabel;
    private readonly Label _beatDetail;
    private string? _successMessage;
    private readonly Image _beatCheck;

    private string _title = string.Empty;
    private string _ask = string.Empty;
    private string? _hotkeyText;
    private AnchorRect? _anchorFrame;
    private IReadOnlyList<AnchorRect> _keepClear = Array.Empty<AnchorRect>();
    private string _progressText = string.Empty;
    private int _stepIndex;
    private int _stepCount;
    private bool _showSkip;
    private OfferTheme _theme;
    /// <summary>
    /// Null means "follow GtkUi.IsLightSurface" rather than "dark".
    /// </summary>
    private bool? _hostIsLight;

    private GuidedCardPalette Palette => GuidedCardPalette.For(_theme, HostIsLightNow);

    /// The host's own light/dark flag, falling back to
    /// <see cref="GtkUi.IsLightSurface"/> when unset. The host must set it
    /// again when the theme changes.
    private bool HostIsLightNow => _hostIsLight ?? GtkUi.IsLightSurface;

    private string ScrimColor => Palette.ScrimRgba;

    /// <summary>
    /// Last palette pushed into CSS. ApplyPalette compares against it to skip redundant work, and
    /// ApplyVisuals uses it to tell whether dots can be built yet.
    /// </summary>
    private GuidedCardPalette? _appliedPalette;

    private double _lastWidth;
    private double _lastHeight;
    /// <summary>
    /// -1 can never equal a real radius, so the first radius always writes the corner CSS.
    /// </summary>
    private double _lastCornerRadius = -1;

    /// Raised when the user clicks Skip.
    public event EventHandler? SkipRequested;

    public BravelyGuidedStepOverlay(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _theme = theme ?? OfferTheme.For(string.Empty);

        Hexpand = true;
        Vexpand = true;
        Halign = Align.Fill;
        Valign = Align.Fill;
        // The overlay itself ignores input, so clicks reach the real control in the hole. Only the
        // callout root re-enables targeting.
        CanTarget = false;

        _scrim = Fixed.New();
        _scrim.Hexpand = true;
        _scrim.Vexpand = true;

        _paneTop = MakePane();
        _paneBottom = MakePane();
        _paneLeft = MakePane();
        _paneRight = MakePane();
        // Panes start at 0,0 and hidden. UpdateLayout moves, sizes and shows them.
        _scrim.Put(_paneTop, 0, 0);
        _scrim.Put(_paneBottom, 0, 0);
        _scrim.Put(_paneLeft, 0, 0);
        _scrim.Put(_paneRight, 0, 0);

        // Corner patches are scrim-coloured squares with one rounded inner corner. They sit inside
        // the hole and round it off.
        _cornerTopLeft = MakePane();
        _cornerTopRight = MakePane();
        _cornerBottomLeft = MakePane();
        _cornerBottomRight = MakePane();
        _scrim.Put(_cornerTopLeft, 0, 0);
        _scrim.Put(_cornerTopRight, 0, 0);
        _scrim.Put(_cornerBottomLeft, 0, 0);
        _scrim.Put(_cornerBottomRight, 0, 0);

        Append(_scrim);

        _calloutRoot = GtkUi.Box(Orientation.Vertical, 0);
        _calloutRoot.CanTarget = true;
        _calloutRoot.Halign = Align.Start;
        _calloutRoot.Valign = Align.Start;

        _calloutCard = GtkUi.Box(Orientation.Vertical, 0);
        _calloutCard.AddCssClass("bravely-guided-card");
        _calloutCard.WidthRequest = CardWidth;

        var calloutStack = GtkUi.Box(Orientation.Vertical, 8);
        calloutStack.MarginStart = 16;
        calloutStack.MarginEnd = 16;
        calloutStack.MarginTop = 16;
        calloutStack.MarginBottom = 16;

        _dotsRow = GtkUi.Box(Orientation.Horizontal, 5);
        _dotsRow.Halign = Align.Start;
        _dotsRow.Visible = false;
        calloutStack.Append(_dotsRow);

        _titleLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        calloutStack.Append(_titleLabel);

        _askLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        calloutStack.Append(_askLabel);

        _hotkeyLabel = new Label { Halign = Align.Start, Xalign = 0 };
        _hotkeyLabel.Visible = false;
        calloutStack.Append(_hotkeyLabel);

        var footer = GtkUi.Box(Orientation.Horizontal, 10);
        _progressLabel = new Label { Halign = Align.Start, Xalign = 0, Hexpand = true };
        _skip = Button.NewWithLabel("Skip");
        _skip.Halign = Align.End;
        _skip.Visible = false;
        _skip.OnClicked += (_, _) => SkipRequested?.Invoke(this, EventArgs.Empty);
        footer.Append(_progressLabel);
        footer.Append(_skip);
        calloutStack.Append(footer);

        _calloutCard.Append(calloutStack);
        _calloutRoot.Append(_calloutCard);

        _beat = GtkUi.Box(Orientation.Horizontal, 10);
        _beat.AddCssClass("bravely-guided-card");
        _beat.Halign = Align.Start;

        var beatStack = GtkUi.Box(Orientation.Horizontal, 10);
        beatStack.MarginStart = 22;
        beatStack.MarginEnd = 22;
        beatStack.MarginTop = 16;
        beatStack.MarginBottom = 16;

        _beatCheck = Image.NewFromIconName("emblem-ok-symbolic");
        _beatCheck.SetPixelSize(20);
        _beatCheck.Valign = Align.Center;

        _beatLabel = new Label { Valign = Align.Center };
        _beatLabel.SetText("Nice.");
        _beatDetail = new Label { Valign = Align.Center, Visible = false };
        _beatDetail.SetWrap(true);
        _beatDetail.SetMaxWidthChars(28);
        var beatText = GtkUi.Box(Orientation.Vertical, 2);
        beatText.Append(_beatLabel);
        beatText.Append(_beatDetail);

        beatStack.Append(_beatCheck);
        beatStack.Append(beatText);
        _beat.Append(beatStack);
        _beat.Visible = false;
        _calloutRoot.Append(_beat);

        // Size is unknown until map. Before then GetWidth/GetHeight can be 0, and UpdateLayout
        // ignores that.
        OnMap += (_, _) => UpdateLayout(GetWidth(), GetHeight());

        // Palette before visuals: ApplyVisuals builds dots only once a palette has been applied.
        ApplyPalette();
        ApplyVisuals();
    }

    /// The callout card and success beat. Not parented by this overlay: the
    /// host parents it itself, and it is positioned through its margins.
    public Widget Callout => _calloutRoot;

    /// The step's short headline, carried separately from the instruction.
    public string Title
    {
        get => _title;
        set { _title = value ?? string.Empty; ApplyVisuals(); }
    }

    public string Ask
    {
        get => _ask;
        set { _ask = value ?? string.Empty; ApplyVisuals(); }
    }

    /// When set, the callout shows the recording key as a mono keycap pill;
    /// null/empty hides the pill.
    public string? HotkeyText
    {
        get => _hotkeyText;
        set { _hotkeyText = value; ApplyVisuals(); }
    }

    /// Top-left frame of the control to light, in this overlay's own
    /// coordinate space; null = no spotlight, plain dim (welcome/done).
    public AnchorRect? AnchorFrame
    {
        get => _anchorFrame;
        set
        {
            _anchorFrame = value;
            RelayoutAtLastKnownSize();
        }
    }

    /// Frames the callout must not cover (top-left, this overlay's space).
    public IReadOnlyList<AnchorRect> KeepClearRects
    {
        get => _keepClear;
        set
        {
            _keepClear = value ?? Array.Empty<AnchorRect>();
            RelayoutAtLastKnownSize();
        }
    }

    public string ProgressText
    {
        get => _progressText;
        set { _progressText = value ?? string.Empty; ApplyVisuals(); }
    }

    /// Index of the current step; dots up to and including it are filled.
    public int StepIndex
    {
        get => _stepIndex;
        // Negative values are clamped to 0, so the first dot always counts as reached.
        set { _stepIndex = Math.Max(0, value); ApplyVisuals(); }
    }

    /// Number of step dots; the dots row stays hidden while this is 0.
    public int StepCount
    {
        get => _stepCount;
        set { _stepCount = Math.Max(0, value); ApplyVisuals(); }
    }

    public bool ShowSkip
    {
        get => _showSkip;
        set { _showSkip = value; ApplyVisuals(); }
    }

    public OfferTheme AppTheme
    {
        get => _theme;
        // Null falls back to the theme for an empty key. ApplyPalette then restyles only if the
        // resolved palette differs.
        set { _theme = value ?? OfferTheme.For(string.Empty); ApplyPalette(); }
    }

    /// See <see cref="HostIsLightNow"/>: pass null to fall back to
    /// <see cref="GtkUi.IsLightSurface"/>; set explicitly for a self-contained
    /// light/dark toggle.
    public bool? HostIsLight
    {
        get => _hostIsLight;
        set { _hostIsLight = value; ApplyPalette(); }
    }

    /// Recomputes the scrim and callout visibility/geometry. Runs on map and
    /// when <see cref="AnchorFrame"/> or <see cref="KeepClearRects"/> change;
    /// the host calls it whenever its window is resized.
    public void UpdateLayout(double width, double height)
    {
        // Ignores non-positive sizes, so an unmapped or collapsing widget never overwrites the
        // last good size.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        _lastWidth = width;
        _lastHeight = height;

        if (!IsAnchored)
        {
            // Without an anchor, one full-window pane dims everything and all other panes and
            // corners hide.
            Place(_paneTop, 0, 0, width, height);
            _paneBottom.Visible = _paneLeft.Visible = _paneRight.Visible = false;
            _cornerTopLeft.Visible = _cornerTopRight.Visible = _cornerBottomLeft.Visible = _cornerBottomRight.Visible = false;
            PlaceCallout(width, height, null);
            return;
        }

        // The hole is the anchor grown by SpotlightPadding on every side. A 100×40 anchor at 50,60
        // gives a 116×56 hole at 42,52.
        var rect = _anchorFrame!.Value.Inflated(SpotlightPadding);

        // Clamp so a partially off-window anchor still yields four valid panes
        // inside the window rather than a negative-size GtkBox.
        var holeLeft = Math.Clamp(rect.X, 0, width);
        var holeTop = Math.Clamp(rect.Y, 0, height);
        var holeRight = Math.Clamp(rect.Right, 0, width);
        var holeBottom = Math.Clamp(rect.Bottom, 0, height);

        // Top and bottom panes span the full width. Left and right fill only the hole's band, so
        // the four panes never overlap.
        Place(_paneTop, 0, 0, width, holeTop);
        Place(_paneBottom, 0, holeBottom, width, height - holeBottom);
        Place(_paneLeft, 0, holeTop, holeLeft, holeBottom - holeTop);
        Place(_paneRight, holeRight, holeTop, width - holeRight, holeBottom - holeTop);

        var corners = GuidedSpotlightGeometry.Corners(
            holeLeft, holeTop, holeRight, holeBottom,
            _anchorFrame.Value.CornerRadius, SpotlightPadding);
        // Radius written to corner CSS only when it changes, since AddInlineCss work runs on each
        // call.
        _cornerRadius = corners.Radius;
        ApplyCornerRadiusCssIfChanged();
        PlaceCorner(_cornerTopLeft, corners.TopLeft);
        PlaceCorner(_cornerTopRight, corners.TopRight);
        PlaceCorner(_cornerBottomLeft, corners.BottomLeft);
        PlaceCorner(_cornerBottomRight, corners.BottomRight);

        PlaceCallout(width, height, _anchorFrame);
    }

    /// Optional one-line detail under the success check, e.g. the saved
    /// filename after a recording. A host sets it immediately before
    /// calling <see cref="ShowSuccessBeatAsync"/>.
    public string? SuccessMessage
    {
        get => _successMessage;
        set
        {
            _successMessage = string.IsNullOrWhiteSpace(value) ? null : value;
            var text = _successMessage;
            // The detail label is updated through the UI dispatcher. The value is captured first,
            // so a later set cannot change what this post shows.
            UiDispatcher.Post(() =>
            {
                _beatDetail.SetText(text ?? string.Empty);
                _beatDetail.Visible = text != null;
            });
        }
    }

    /// Swaps the callout card for the compact success beat for a moment;
    /// cancelling ends the beat early. The callout card is restored either way.
    public async Task ShowSuccessBeatAsync(System.Threading.CancellationToken ct)
    {
        // Posts back to the UI dispatcher, because ConfigureAwait(false) below may resume off the
        // UI thread.
        UiDispatcher.Post(() =>
        {
            _calloutCard.Visible = false;
            _beat.Visible = true;
        });

        try
        {
            // Cancellation only ends the wait early. It is swallowed, so callers never see it, and
            // finally always restores the card.
            await Task.Delay(OnboardingCopy.SuccessBeatDuration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
        finally
        {
            UiDispatcher.Post(() =>
            {
                _beat.Visible = false;
                _calloutCard.Visible = true;
            });
        }
    }

    /// <summary>
    /// Uses the last size from UpdateLayout when known. Otherwise it falls back to the widget's
    /// current size, which UpdateLayout ignores if it is still zero.
    /// </summary>
    private void RelayoutAtLastKnownSize() => UpdateLayout(_lastWidth > 0 ? _lastWidth : GetWidth(), _lastHeight > 0 ? _lastHeight : GetHeight());

    private void PlaceCallout(double width, double height, AnchorRect? anchor)
    {
        const double margin = 12.0;
        // Card width is 320 capped to the window minus 12px margins, with a floor of 180. A 300px
        // window gives 276, and a 150px window still gives 180 even though that overflows.
        var cardWidthDouble = Math.Max(180.0, Math.Min((double)CardWidth, width - margin * 2));
        var cardWidth = (int)Math.Round(cardWidthDouble);
        // Assigns only on change, so an unchanged width does not trigger another GTK resize pass.
        if (_calloutCard.WidthRequest != cardWidth)
        {
            _calloutCard.WidthRequest = cardWidth;
        }

        var cardHeight = MeasureCalloutHeight(cardWidth);
        var placement = GuidedSpotlightGeometry.PlaceCard(
            width, height, cardWidthDouble, cardHeight,
            anchor, _keepClear, margin, margin);

        // Pinned positions: PlaceCard's top-left coordinates map 1:1 onto
        // margins here, no extra offset applied.
        _calloutRoot.Halign = Align.Start;
        _calloutRoot.Valign = Align.Start;
        _calloutRoot.MarginStart = (int)Math.Round(placement.X);
        _calloutRoot.MarginTop = (int)Math.Round(placement.Y);
        _calloutRoot.MarginEnd = 0;
        _calloutRoot.MarginBottom = 0;
    }

    /// Pre-size: measures the card's natural height at the committed card
    /// width, since anchor placement needs the height up front, before GTK has
    /// laid the callout out.
    private double MeasureCalloutHeight(int cardWidth)
    {
        try
        {
            // Measures at the committed width, because wrapped labels get taller as the card
            // narrows.
            _calloutRoot.Measure(Orientation.Vertical, cardWidth, out _, out var natural, out _, out _);
            return natural > 0 ? natural : AssumedCardHeight;
        }
        catch
        {
            return AssumedCardHeight;
        }
    }

    private Box MakePane()
    {
        var pane = GtkUi.Box(Orientation.Vertical, 0);
        pane.Visible = false;
        return pane;
    }

    private void Place(Box pane, double x, double y, double width, double height)
    {
        // Sub-half-pixel panes are hidden rather than rounded to zero-sized boxes.
        if (width <= 0.5 || height <= 0.5)
        {
            pane.Visible = false;
            return;
        }

        pane.SetSizeRequest((int)Math.Round(width), (int)Math.Round(height));
        _scrim.Move(pane, x, y);
        pane.Visible = true;
    }

    private void PlaceCorner(Box patch, AnchorRect rect)
    {
        // An empty corner rect hides its patch, covering the no-radius and clamped-away cases.
        if (rect.IsEmpty)
        {
            patch.Visible = false;
            return;
        }

        Place(patch, rect.X, rect.Y, rect.Width, rect.Height);
    }

    private void ApplyCornerRadiusCssIfChanged()
    {
        // Exact double comparison works because the value is only a cache key, compared against
        // the radius last written.
        if (_cornerRadius == _lastCornerRadius) return;
        _lastCornerRadius = _cornerRadius;

        var r = Px(_cornerRadius);
        var color = ScrimColor;
        // Each patch rounds only the corner facing the hole's centre. Top-left rounds its
        // bottom-right, and so on.
        GtkUi.AddInlineCss(_cornerTopLeft, $"* {{ background-image:none; background-color:{color}; border-radius: 0 0 {r} 0; }}", BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_cornerTopRight, $"* {{ background-image:none; background-color:{color}; border-radius: 0 0 0 {r}; }}", BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_cornerBottomLeft, $"* {{ background-image:none; background-color:{color}; border-radius: 0 {r} 0 0; }}", BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_cornerBottomRight, $"* {{ background-image:none; background-color:{color}; border-radius: {r} 0 0 0; }}", BravelyGuidedCardCss.Priority);
    }

    private static string Px(double v) => v.ToString(CultureInfo.InvariantCulture) + "px";

    private void ApplyPalette()
    {
        var palette = Palette;
        // An unchanged palette skips every restyle. This relies on palette equality, which the
        // record-like type presumably provides.
        if (palette == _appliedPalette)
        {
            return;
        }
        _appliedPalette = palette;

        var scrim = BravelyGuidedCardCss.Scrim(palette);
        foreach (var pane in new[] { _paneTop, _paneBottom, _paneLeft, _paneRight })
        {
            GtkUi.AddInlineCss(pane, scrim, BravelyGuidedCardCss.Priority);
        }

        // Forces the corner CSS to be rewritten, because its colour comes from the scrim colour,
        // which can change with the palette even at the same radius.
        _lastCornerRadius = -1;
        ApplyCornerRadiusCssIfChanged();

        GtkUi.AddInlineCss(_calloutCard, BravelyGuidedCardCss.Card(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_beat, BravelyGuidedCardCss.Card(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_titleLabel, BravelyGuidedCardCss.Title(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_askLabel, BravelyGuidedCardCss.Body(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_progressLabel, BravelyGuidedCardCss.Step(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_skip, BravelyGuidedCardCss.Skip(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_hotkeyLabel, BravelyGuidedCardCss.HotkeyPill(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_beatLabel, BravelyGuidedCardCss.Title(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_beatDetail, BravelyGuidedCardCss.Body(palette), BravelyGuidedCardCss.Priority);
        GtkUi.AddInlineCss(_beatCheck, BravelyGuidedCardCss.Success(palette), BravelyGuidedCardCss.Priority);

        BuildDots(palette);
    }

    private void BuildDots(GuidedCardPalette palette) => BravelyGuidedCardDots.Fill(_dotsRow, palette, _stepIndex, _stepCount);

    private bool IsAnchored => _anchorFrame is { IsEmpty: false };

    private void ApplyVisuals()
    {
        _progressLabel.SetText(_progressText);
        _progressLabel.Visible = !string.IsNullOrWhiteSpace(_progressText);

        _titleLabel.SetText(_title);
        _titleLabel.Visible = !string.IsNullOrWhiteSpace(_title);

        _askLabel.SetText(_ask);
        _askLabel.Visible = !string.IsNullOrWhiteSpace(_ask);

        _hotkeyLabel.SetText(_hotkeyText ?? string.Empty);
        _hotkeyLabel.Visible = !string.IsNullOrWhiteSpace(_hotkeyText);

        _skip.Visible = _showSkip;
        // Dots are rebuilt on every visual change so index and count stay in sync. Before the
        // first palette is applied, they are skipped.
        if (_appliedPalette is { } palette) BuildDots(palette);
    }
}
