using System;
using System.Collections.Generic;
using System.Globalization;
using BravelyAccount.Offer;
using BravelyAccount.Onboarding;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// Guided-card step for getting a key AFTER buying: email, a phone, or a computer
/// that already runs the app. The host owns what "email me" and "skip" mean.
/// </summary>
public sealed class BravelyCrossDeviceStep : Box
{
    private readonly Label _title;
    private readonly Button _emailMe;
    private readonly Box _statusRow;
    private readonly Spinner _spinner;
    private readonly Label _statusLabel;
    private readonly Box _waysColumn;

    private readonly Box _pickerRow;
    private readonly Label _pickerLabel;
    private readonly Dictionary<DesktopPlatform, Button> _pickerButtons = new();
    private readonly Button _continue;
    private readonly Button _skip;
    private readonly Box _card;
    private readonly Label _detailLabel;
    private readonly Label _waysTitle;
    private readonly Box _waysCard;
    private readonly Box _dotsRow;
    private readonly Label _stepLabel;
    private string _appName = string.Empty;
    private string _appSlug = string.Empty;
    private CrossDeviceTarget _target;
    private bool _showSkip;
    private bool _showDesktopPicker = true;
    private CrossDeviceEmailState _emailState;
    private OfferTheme _theme;
    private DesktopPlatform _selectedDesktop;
    private string? _detail;
    private bool _presentAsCard;
    private bool? _hostIsLight;
    private int _stepIndex;
    private int _stepCount;
    private string _progressText = string.Empty;
    private GuidedCardPalette? _appliedPalette;

    /// <summary>
    /// Fires when "email me the link" is clicked. The host produces the
    /// <c>CrossDeviceEmailState</c>; the card only paints it.
    /// </summary>
    public event EventHandler? EmailMeRequested;

    /// <summary>The primary action: the host is confirming the viewer finished out-of-band.</summary>
    public event EventHandler? ContinueRequested;

    /// <summary>The "skip" escape. Only visible when <c>ShowSkip</c> is set.</summary>
    public event EventHandler? SkipRequested;

    /// <summary>Fires when the viewer picks a computer.</summary>
    public event EventHandler<DesktopPlatform>? DesktopPlatformSelected;

    /// <param name="theme">The theme for the accent-tinted "email me the link" fill; defaults to the empty offer's.</param>
    public BravelyCrossDeviceStep(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        // An empty string picks the default offer theme, which is also what a null AppTheme falls
        // back to.
        _theme = theme ?? OfferTheme.For(string.Empty);
        Halign = Align.Center;
        Valign = Align.Center;
        Hexpand = true;
        Vexpand = true;

        var panal = GtkUi.Box(Orientation.Vertical, 0);
        panal.AddCssClass("card");
        panal.WidthRequest = 460;
        _card = panal;

        var column = GtkUi.Box(Orientation.Vertical, 12);
        _dotsRow = GtkUi.Box(Orientation.Horizontal, 5);
        _dotsRow.Halign = Align.Start;
        // Hidden until a step count is given; ApplyTheme fills the dots only when presented as a
        // card.
        _dotsRow.Visible = false;
        column.Append(_dotsRow);

        column.MarginStart = 24;
        column.MarginEnd = 24;
        column.MarginTop = 22;
        column.MarginBottom = 22;

        _title = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        _title.AddCssClass("h2");
        column.Append(_title);

        _detailLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0, Visible = false };
        _detailLabel.AddCssClass("muted");
        column.Append(_detailLabel);

        _emailMe = Button.NewWithLabel("Email me the link");
        _emailMe.AddCssClass("cta-loud");
        _emailMe.Hexpand = true;
        _emailMe.OnClicked += (_, _) =>
        {
            // guard on the state, not only on the button's sensitivity
            if (_emailState == CrossDeviceEmailState.Sending) return;
            EmailMeRequested?.Invoke(this, EventArgs.Empty);
        };
        column.Append(_emailMe);

        _statusRow = GtkUi.Box(Orientation.Horizontal, 8);
        _spinner = new Spinner { Valign = Align.Center };
        _spinner.Visible = false;
        _statusLabel = new Label { Halign = Align.Start, Wrap = true, Xalign = 0 };
        _statusLabel.AddCssClass("muted");
        _statusRow.Append(_spinner);
        _statusRow.Append(_statusLabel);
        _statusRow.Visible = false;
        column.Append(_statusRow);

        _pickerLabel = new Label { Halign = Align.Start, Xalign = 0 };
        _pickerLabel.AddCssClass("muted");
        _pickerLabel.AddCssClass("status");
        _pickerLabel.SetText("Which computer?");
        column.Append(_pickerLabel);

        _pickerRow = GtkUi.Box(Orientation.Horizontal, 8);
        foreach (var platform in DesktopPlatformExtensions.All)
        {
            // Each button needs its own copy of the platform so its handler sets that one
            // platform.
            var choice = platform;
            var button = Button.NewWithLabel(DesktopPlatformExtensions.Label(choice));
            button.AddCssClass("cta-default");
            button.Hexpand = true;
            // Goes through the property, so re-picking the current platform neither rebuilds nor
            // raises the event.
            button.OnClicked += (_, _) => SelectedDesktopPlatform = choice;
            _pickerButtons[choice] = button;
            _pickerRow.Append(button);
        }
        column.Append(_pickerRow);

        _waysCard = GtkUi.Box(Orientation.Vertical, 10);
        _waysCard.MarginTop = 4;
        var waysInner = GtkUi.Box(Orientation.Vertical, 10);
        waysInner.MarginStart = 16;
        waysInner.MarginEnd = 16;
        waysInner.MarginTop = 16;
        waysInner.MarginBottom = 16;
        _waysTitle = new Label { Halign = Align.Start, Xalign = 0 };
        _waysTitle.AddCssClass("section-title");
        _waysTitle.SetText("Three ways to get it");
        waysInner.Append(_waysTitle);
        _waysColumn = GtkUi.Box(Orientation.Vertical, 8);
        waysInner.Append(_waysColumn);
        _waysCard.Append(waysInner);
        column.Append(_waysCard);

        var channel = GtkUi.Box(Orientation.Horizontal, 10);
        channel.Halign = Align.Fill;
        channel.MarginTop = 6;
        _stepLabel = new Label { Halign = Align.Start, Xalign = 0, Hexpand = true };
        _stepLabel.AddCssClass("muted");
        _stepLabel.AddCssClass("status");
        _stepLabel.Visible = false;
        channel.Append(_stepLabel);
        _skip = Button.NewWithLabel("Skip");
        _skip.AddCssClass("flat");
        _skip.AddCssClass("muted");
        _skip.OnClicked += (_, _) =>
        {
            // Guarded here as well as by visibility, so the event never fires while skip is turned
            // off.
            if (!_showSkip) return;
            SkipRequested?.Invoke(this, EventArgs.Empty);
        };
        _continue = Button.NewWithLabel("Continue");
        _continue.AddCssClass("cta-ghost");
        _continue.OnClicked += (_, _) => ContinueRequested?.Invoke(this, EventArgs.Empty);
        channel.Append(_skip);
        channel.Append(_continue);
        column.Append(channel);

        panal.Append(column);
        Append(panal);
        // Theme first so the palette is known before Rebuild paints the ways rows.
        ApplyTheme();
        Rebuild();
    }

    /// <summary>
    /// The computer the viewer has picked. Setting a new one highlights its tile and
    /// raises <see cref="DesktopPlatformSelected"/>.
    /// </summary>
    public DesktopPlatform SelectedDesktopPlatform
    {
        get => _selectedDesktop;
        set
        {
            // Equal values return early, so the selection event fires only on a real change.
            if (_selectedDesktop == value) return;
            _selectedDesktop = value;
            Rebuild();
            DesktopPlatformSelected?.Invoke(this, value);
        }
    }

    /// <summary>
    /// Turns the "which computer?" question off where it has nothing to decide.
    /// </summary>
    public bool ShowDesktopPicker
    {
        get => _showDesktopPicker;
        set { _showDesktopPicker = value; Rebuild(); }
    }

    /// <summary>The software's name, used in the title and the ways.</summary>
    public string AppName
    {
        get => _appName;
        set { _appName = value ?? string.Empty; Rebuild(); }
    }

    /// <summary>
    /// The software's slug, used in the ways' install command.
    /// </summary>
    public string AppSlug
    {
        get => _appSlug;
        set { _appSlug = value ?? string.Empty; Rebuild(); }
    }

    /// <summary>
    /// Optional line under the title. Blank hides it.
    /// </summary>
    public string? Detail
    {
        get => _detail;
        set
        {
            // Whitespace is stored as null, which ApplyVisuals treats as hidden.
            _detail = string.IsNullOrWhiteSpace(value) ? null : value;
            ApplyVisuals();
        }
    }

    /// <summary>Records whether the viewer is on a phone or a computer (drives the title and the picker).</summary>
    public CrossDeviceTarget Target
    {
        get => _target;
        set { _target = value; Rebuild(); }
    }

    /// <summary>The escape button is offered only where there is somewhere to skip to.</summary>
    public bool ShowSkip
    {
        get => _showSkip;
        set { _showSkip = value; ApplyVisuals(); }
    }

    /// <summary>The host's email-send state. The card never sends; it only reports.</summary>
    public CrossDeviceEmailState EmailState
    {
        get => _emailState;
        set { _emailState = value; ApplyVisuals(); }
    }

    /// <summary>
    /// The offer theme for the accent-tinted fill.
    /// </summary>
    public OfferTheme AppTheme
    {
        get => _theme;
        set { _theme = value ?? OfferTheme.For(string.Empty); ApplyTheme(); }
    }

    /// <summary>
    /// Off, the step is content inside the host's card and adds none of its own.
    /// On, it presents itself as the guided card.
    /// </summary>
    public bool PresentAsCard
    {
        get => _presentAsCard;
        set { _presentAsCard = value; ApplyTheme(); }
    }

    /// <summary>The host window's measured light level; <c>null</c> falls back to <c>GtkUi.IsLightSurface</c>.</summary>
    public bool? HostIsLight
    {
        get => _hostIsLight;
        set { _hostIsLight = value; ApplyTheme(); }
    }

    /// <summary>Optional "3 of 4" label, left of the buttons. Blank hides it.</summary>
    public string ProgressText
    {
        get => _progressText;
        set { _progressText = value ?? string.Empty; ApplyVisuals(); }
    }

    /// <summary>Which dot is filled (0-based). With <see cref="StepCount"/>, only drawn as a dot row.</summary>
    public int StepIndex
    {
        get => _stepIndex;
        // Negative values clamp to zero; no upper bound against StepCount is enforced here.
        set { _stepIndex = Math.Max(0, value); ApplyTheme(); }
    }

    /// <summary>The dot count. Zero hides the row.</summary>
    public int StepCount
    {
        get => _stepCount;
        set { _stepCount = Math.Max(0, value); ApplyTheme(); }
    }

    /// <summary>
    /// Off, the accent fill tints "email me the link" and nothing else.
    /// </summary>
    private void ApplyTheme()
    {
        if (!_presentAsCard)
        {
            // Off card, only the email button and the ordinals take the accent; the fixed dark
            // text colour goes on the accent fill.
            GtkUi.AddInlineCss(_emailMe,
                $"* {{ background-image:none; background-color:{_theme.Accent}; " +
                $"color:{"#0B0716"}; }}");
            return;
        }

        var palette = GuidedCardPalette.For(
            _theme, _hostIsLight ?? GtkUi.IsLightSurface);

        // Palette styles are reapplied only when the palette changes, but dots and ways repaint on
        // every call, so step index and count changes still show.
        if (palette != _appliedPalette)
        {
            _appliedPalette = palette;

            // The step becomes the scrim; the card is centred on it.
            Halign = Align.Fill;
            Valign = Align.Fill;
            CanTarget = true;
            GtkUi.AddInlineCss(this,
                BravelyGuidedCardCss.Scrim(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            _card.Halign = Align.Center;
            _card.Valign = Align.Center;
            _card.WidthRequest = 420;
            GtkUi.AddInlineCss(_card, BravelyGuidedCardCss.Card(_appliedPalette),
                BravelyGuidedCardCss.Priority);

            GtkUi.AddInlineCss(_title, BravelyGuidedCardCss.Title(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_detailLabel, BravelyGuidedCardCss.Body(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_statusLabel, BravelyGuidedCardCss.Body(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_pickerLabel, BravelyGuidedCardCss.Step(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_stepLabel, BravelyGuidedCardCss.Step(_appliedPalette),
                BravelyGuidedCardCss.Priority);

            GtkUi.AddInlineCss(_emailMe, BravelyGuidedCardCss.PrimaryButton(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_continue, BravelyGuidedCardCss.SecondaryButton(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            GtkUi.AddInlineCss(_skip, BravelyGuidedCardCss.Skip(_appliedPalette),
                BravelyGuidedCardCss.Priority);
            foreach (var button in _pickerButtons.Values)
                GtkUi.AddInlineCss(button, BravelyGuidedCardCss.SecondaryButton(_appliedPalette),
                    BravelyGuidedCardCss.Priority);
        }

        // Runs on every ApplyTheme while presented as a card, so a new index or count redraws the
        // dots without a palette change.
        BravelyGuidedCardDots.Fill(_dotsRow, palette, _stepIndex, _stepCount);
        PaintWays(palette);
    }

    /// <summary>
    /// The three-ways card is outlined in the palette's border colour rather than
    /// filled, and its title and rows take the palette's text rules.
    /// </summary>
    private void PaintWays(GuidedCardPalette palette)
    {
        GtkUi.AddInlineCss(_waysCard,
            $"* {{ border:1px solid {palette.BorderRgba}; border-radius:{14}px; }}",
            800);
        GtkUi.AddInlineCss(_waysTitle, BravelyGuidedCardCss.Step(palette),
            BravelyGuidedCardCss.Priority);
        // Walk the rows, not a count the widget could disagree with.
        for (var child = _waysColumn.GetFirstChild(); child is not null; child = child.GetNextSibling())
            GtkUi.AddInlineCss(child, BravelyGuidedCardCss.Body(palette), BravelyGuidedCardCss.Priority);
    }

    /// <summary>
    /// Rebuilds the three-ways list, and the desktop picker and title, from scratch rather
    /// than mutating rows in place. A handful of rows toggled on demand; a negligible
    /// cost against the simplicity of never reconciling two lists.
    /// </summary>
    private void Rebuild()
    {
        _title.SetText(OnboardingCopy.CrossDeviceTitle(_appName, _target));

        // The picker only shows for a computer target and only when the host has not turned it
        // off.
        var showPicker = _showDesktopPicker && _target == CrossDeviceTarget.Desktop;
        _pickerLabel.Visible = showPicker;
        _pickerRow.Visible = showPicker;
        foreach (var (platform, button) in _pickerButtons)
        {
            // Every tile is visited, so the old selection loses its highlight when the new one
            // gains it.
            if (platform == _selectedDesktop) button.AddCssClass("tile-selected");
            else button.RemoveCssClass("tile-selected");
        }

        // The next sibling is read before removal, because a removed child no longer links to its
        // neighbours.
        for (Widget? child = _waysColumn.GetFirstChild(); child is not null;)
        {
            var next = child.GetNextSibling();
            _waysColumn.Remove(child);
            child = next;
        }

        // Inside a guided card the ordinal follows the card's palette; otherwise the
        // offer theme's accent stands.
        var palette = _presentAsCard ? _appliedPalette : null;
        foreach (var way in OnboardingCopy.CrossDeviceWays(_appName, _appSlug))
        {
            var row = GtkUi.Box(Orientation.Horizontal, 10);
            row.Halign = Align.Fill;

            var number = new Label { Valign = Align.Start };
            // Invariant culture keeps the ordinal digits the same whatever the user's locale.
            number.SetText(way.Number.ToString(CultureInfo.InvariantCulture));
            // An 18×18 label with a 9px radius draws the ordinal as a circle.
            number.SetSizeRequest(18, 18);
            GtkUi.AddInlineCss(number,
                $"* {{ background-image:none; background-color:{palette?.PrimaryFill ?? _theme.Accent}; " +
                $"color:{palette?.OnPrimary ?? "#0B0716"}; border-radius:9px; " +
                $"font-size:11px; font-weight:700; }}",
                800);
            row.Append(number);

            var texts = GtkUi.Box(Orientation.Vertical, 3);
            texts.Hexpand = true;

            var instruction = new Label
            {
                Halign = Align.Start,
                Wrap = true,
                Xalign = 0,
                Hexpand = true,
            };
            instruction.SetText(way.Text);
            texts.Append(instruction);

            // Monospaced and selectable, so it reads as a command and can be copied
            // straight out of the window.
            if (way.Selectable is { } command)
            {
                var detail = new Label
                {
                    Halign = Align.Start,
                    Wrap = true,
                    Xalign = 0,
                    Hexpand = true,
                    Selectable = true,
                    Focusable = false,
                };
                detail.AddCssClass("code-mono");
                detail.SetText(command);
                GtkUi.AddInlineCss(detail,
                    $"* {{ color:{palette?.AccentInk ?? _theme.Ink(OfferInkRole.AccentInk, GtkUi.IsLightSurface)}; " +
                    $"font-family:'JetBrains Mono','Cascadia Mono',monospace; font-size:13px; " +
                    $"font-weight:600; }}", 800);
                texts.Append(detail);
            }

            row.Append(texts);
            _waysColumn.Append(row);
        }
        // New rows take the card's palette too.
        if (_presentAsCard && _appliedPalette is { } p) PaintWays(p);

        // Ends in ApplyVisuals so the text states also refresh after any rebuild.
        ApplyVisuals();
    }

    private void ApplyVisuals()
    {
        _skip.Visible = _showSkip;
        _stepLabel.SetText(_progressText);
        _stepLabel.Visible = ! string.IsNullOrWhiteSpace(_progressText);
        _detailLabel.SetText(_detail ?? string.Empty);
        _detailLabel.Visible = _detail is not null;

        var sending = _emailState == CrossDeviceEmailState.Sending;
        _emailMe.Sensitive = ! sending;
        _spinner.Visible = sending;
        // The spinner runs only while sending and is stopped in every other state.
        if (sending) _spinner.Start(); else _spinner.Stop();

        var status = _emailState switch
        {
            CrossDeviceEmailState.Sent => "Sent. Check your inbox.",
            CrossDeviceEmailState.Unavailable => "Couldn't send that just now. The other two ways still work.",
            _ => string.Empty,
        };
        _statusLabel.SetText(status);
        // The row stays visible while sending even with an empty message, so the spinner shows.
        _statusRow.Visible = sending || ! string.IsNullOrEmpty(status);
        _statusLabel.RemoveCssClass("ok-text");
        _statusLabel.RemoveCssClass("muted");
        // Both classes are removed first so a state change never leaves both applied; only Sent
        // reads as success.
        _statusLabel.AddCssClass(_emailState == CrossDeviceEmailState.Sent ? "ok-text" : "muted");
    }
}
