/*
 * Builds a scrollable offer screen of a hero block (eyebrow, headline, subhead), a row or column
 * of purchase cards, a footer, a status line and Sync / Sign-out buttons, with an activation
 * overlay layered above it all. Setting Slots, AppTheme or LayoutMode runs Rebuild, which clears
 * the card container and builds one card per slot that RenderableSlots returns. The hero setters
 * only refresh the hero labels. BusySlot and IsBusy only run RefreshCtas, which relabels and
 * enables the buttons already built. Clicks never act on their own: they raise
 * SlotPurchaseRequested, SyncPurchasesRequested, SignOutRequested or
 * ContinueInBackgroundRequested, and the host reports progress back through IsBusy, BusySlot,
 * StatusMessage and Activating.
 */
using BravelyAccount.Offer;
using Gdk;
using Gio;
using Action = System.Action;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// One-time upgrade offer. Subscription plans plus optional extras, rendered from the shared
/// <see cref="OfferSlotCopy"/> composition model. Fires <see cref="SlotPurchaseRequested"/> /
/// <see cref="SyncPurchasesRequested"/> / <see cref="SignOutRequested"/>; the page drives the flow.
/// </summary>
public sealed class BravelyOfferView : Box
{
    /// <summary>The three-card geometry cap.</summary>
    public const int MaxCards = 3;

    /// <summary>Per-card width.</summary>
    public const int CardWidthRequest = 300;

    private readonly Label _eyebrow;
    private readonly Label _headline;
    private readonly Label _subhead;
    private readonly Box _cardsRow;
    /// <summary>
    /// One entry per CTA button built by the last Rebuild, holding the slot it buys and its
    /// original label so RefreshCtas can restore that label after showing the busy text; it is
    /// cleared at the start of every Rebuild.
    /// </summary>
    private readonly List<(OfferSlot Slot, Button Button, string Cta)> _ctas = new();
    private readonly Label _footer;
    private readonly Label _statusLabel;
    private readonly Button _syncButton;
    private readonly Button _signOutButton;
    private readonly BravelyActivationOverlay _activation;

    /// <summary>
    /// Raw slots as given by the host; null means no cards are built, and the filtered list comes
    /// from RenderableSlots at build time.
    /// </summary>
    private IReadOnlyList<OfferSlotCopy>? _slots;
    private OfferTheme _theme = OfferTheme.For(string.Empty);
    private string? _eyebrowText;
    private string? _headlineText;
    private string? _subheadText;
    /// <summary>
    /// _busySlot marks the one card whose purchase is in flight, while _isBusy disables every
    /// button; both are read by RefreshCtas and by the CTA click guard.
    /// </summary>
    private OfferSlot? _busySlot;
    private bool _isBusy;
    private string? _statusMessage;
    private bool _activating;
    private string? _footerNote;
    private OfferLayoutMode _layoutMode;
    /// <summary>
    /// May hold null; the Labels setter then shows OfferChromeLabels.Builtin but keeps the null
    /// here, so the getter returns what was set.
    /// </summary>
    private OfferChromeLabels _labels;

    /// <summary>
    /// Raised by a card's CTA with the slot and its full copy, only when the view is not busy and
    /// that slot is not the busy one.
    /// </summary>
    public event EventHandler<OfferSlotEventArgs>? SlotPurchaseRequested;

    public event EventHandler? SyncPurchasesRequested;

    public event EventHandler? SignOutRequested;

    /// <summary>
    /// Forwarded from the activation overlay after the overlay has hidden itself.
    /// </summary>
    public event Action? ContinueInBackgroundRequested;

    public BravelyOfferView(OfferTheme? theme = null)
        : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        _theme = theme ?? OfferTheme.For(string.Empty);
        Hexpand = true;
        Vexpand = true;

        // The Overlay lets the activation sheet sit on top of the scrolled content instead of
        // replacing it, so the offer stays in place underneath.
        Overlay surface = new() { Hexpand = true, Vexpand = true };
        ScrolledWindow scroller = new() { Hexpand = true, Vexpand = true };

        Box content = GtkUi.Box(Orientation.Vertical, 14);
        content.Halign = Align.Center;
        // The same ContentSideMargin is counted twice in NaturalContentWidth, so changing these
        // margins changes the width that method reports.
        content.MarginStart = ContentSideMargin;
        content.MarginEnd = ContentSideMargin;
        content.MarginTop = 28;
        content.MarginBottom = 20;

        _eyebrow = new Label { Halign = Align.Center };
        _eyebrow.AddCssClass("accent");
        // The three hero labels start hidden and only become visible once ApplyHero finds
        // non-whitespace text for them.
        _eyebrow.Visible = false;
        content.Append(_eyebrow);

        _headline = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
        _headline.AddCssClass("h1");
        _headline.Visible = false;
        content.Append(_headline);

        _subhead = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 70 };
        _subhead.AddCssClass("muted");
        _subhead.Visible = false;
        content.Append(_subhead);

        _cardsRow = GtkUi.Box(Orientation.Horizontal, CardSpacing);
        _cardsRow.Halign = Align.Center;
        _cardsRow.MarginTop = 10;
        // Equal-width cards in a row; Rebuild turns this off in Stack mode so stacked cards keep
        // their own heights.
        _cardsRow.Homogeneous = true;
        content.Append(_cardsRow);

        _footer = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
            MaxWidthChars = 80,
            MarginTop = 6,
        };
        _footer.AddCssClass("muted");
        // Same text as ApplyFooter's fallback, so the footer looks the same before and after
        // FooterNote is first set.
        _footer.SetText("Lumen Harbor · one account, every device.");
        content.Append(_footer);

        _statusLabel = new Label
        {
            Halign = Align.Center,
            Wrap = true,
            Justify = Justification.Center,
            MaxWidthChars = 60,
        };
        _statusLabel.AddCssClass("accent");
        // Hidden until StatusMessage receives a non-empty value.
        _statusLabel.Visible = false;
        content.Append(_statusLabel);

        Box footerRow = GtkUi.Box(Orientation.Horizontal, 18);
        footerRow.Halign = Align.Center;
        footerRow.MarginTop = 6;

        _syncButton = Button.NewWithLabel("Sync purchases");
        _syncButton.AddCssClass("flat");
        _syncButton.OnClicked += (_, _) =>
        {
            // Extra check on top of the button being insensitive, so a click that still arrives
            // while busy raises nothing.
            if (!_isBusy)
            {
                SyncPurchasesRequested?.Invoke(this, EventArgs.Empty);
            }
        };

        _signOutButton = Button.NewWithLabel("Sign out");
        _signOutButton.AddCssClass("flat");
        _signOutButton.AddCssClass("muted");
        _signOutButton.OnClicked += (_, _) =>
        {
            if (!_isBusy)
            {
                SignOutRequested?.Invoke(this, EventArgs.Empty);
            }
        };

        footerRow.Append(_syncButton);
        footerRow.Append(_signOutButton);
        content.Append(footerRow);

        scroller.SetChild(content);
        surface.SetChild(scroller);

        // The overlay receives the theme given at construction; AppTheme's setter later rebuilds
        // only the hero and cards, not this overlay.
        _activation = new BravelyActivationOverlay(_theme);
        _activation.ContinueInBackgroundRequested += () =>
        {
            // Hiding happens here before forwarding, so the host does not have to clear Activating
            // for the sheet to go away.
            _activation.Hide();
            ContinueInBackgroundRequested?.Invoke();
        };
        surface.AddOverlay(_activation);

        Append(surface);
        // With no slots yet, this only applies the empty hero and leaves the card container empty.
        Rebuild();
    }

    public IReadOnlyList<OfferSlotCopy>? Slots
    {
        get => _slots;
        set
        {
            // Any assignment, even the same list, rebuilds all cards; buttons from the old list
            // are dropped from _ctas.
            _slots = value;
            Rebuild();
        }
    }

    public OfferTheme AppTheme
    {
        get => _theme;
        set
        {
            // Null falls back to the same theme the constructor uses, and the cards are rebuilt
            // because prices, badges and bullets read theme colors while being built.
            _theme = value ?? OfferTheme.For(string.Empty);
            Rebuild();
        }
    }

    public string? Eyebrow
    {
        get => _eyebrowText;
        set
        {
            _eyebrowText = value;
            ApplyHero();
        }
    }

    public string? Headline
    {
        get => _headlineText;
        set
        {
            _headlineText = value;
            ApplyHero();
        }
    }

    public string? Subhead
    {
        get => _subheadText;
        set
        {
            _subheadText = value;
            ApplyHero();
        }
    }

    public OfferSlot? BusySlot
    {
        get => _busySlot;
        set
        {
            // Only updates existing buttons via RefreshCtas; no cards are rebuilt.
            _busySlot = value;
            RefreshCtas();
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            // Disables Sync, Sign out and every CTA at once through RefreshCtas.
            _isBusy = value;
            RefreshCtas();
        }
    }

    public string? StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            _statusLabel.SetText(value ?? string.Empty);
            // Uses IsNullOrEmpty, unlike the hero's whitespace test, so a whitespace-only message
            // still shows the label.
            _statusLabel.Visible = !string.IsNullOrEmpty(value);
        }
    }

    public bool Activating
    {
        get => _activating;
        set
        {
            _activating = value;
            // Only toggles the overlay; the CTA and footer buttons are not disabled by this flag.
            if (value)
            {
                _activation.Show();
            }
            else
            {
                _activation.Hide();
            }
        }
    }

    public string? FooterNote
    {
        get => _footerNote;
        set
        {
            // Null restores the default footer text, while an empty string hides the footer; see
            // ApplyFooter.
            _footerNote = value;
            ApplyFooter();
        }
    }

    /// <summary>
    /// Card flow mode — horizontal row (default) or vertical column, for narrow hosts.
    /// </summary>
    public OfferLayoutMode LayoutMode
    {
        get => _layoutMode;
        set
        {
            // Rebuilds because orientation and homogeneity of the card container are only set
            // inside Rebuild.
            _layoutMode = value;
            Rebuild();
        }
    }

    /// <summary>
    /// Labels for the built-in Sync / Sign-out buttons; null falls back to the built-in labels.
    /// </summary>
    public OfferChromeLabels Labels
    {
        get => _labels;
        set
        {
            _labels = value;
            // Buttons get new text at once; CTA labels are separate and come from each slot's Cta.
            OfferChromeLabels labels = value ?? OfferChromeLabels.Builtin;
            _syncButton.SetLabel(labels.SyncPurchases);
            _signOutButton.SetLabel(labels.SignOut);
        }
    }

    private void ApplyFooter()
    {
        // Null gives the default text; only an explicit empty string makes the label invisible.
        string text = _footerNote ?? "Lumen Harbor · one account, every device.";
        _footer.SetText(text);
        _footer.Visible = !string.IsNullOrEmpty(text);
    }

    /// <summary>Post-purchase waiting sheet layer.</summary>
    public BravelyActivationOverlay ActivationOverlay => _activation;

    /// <summary>The card-slot subset this view actually renders.</summary>
    public static IReadOnlyList<OfferSlotCopy> RenderableSlots(IReadOnlyList<OfferSlotCopy>? slots) =>
        BravelyOffer.EnsureRenderable(slots);

    /// <summary>Two-line presentation of a bonus app.</summary>
    public static (string Name, string? Sub) BonusAppLines(BonusApp? app) =>
        app is null ? (string.Empty, null) : (app.Name ?? string.Empty, app.Descriptor);

    /// <summary>The exact content width for N cards.</summary>
    public static double NaturalContentWidth(int cardCount)
    {
        // Zero or negative counts give just the two side margins, 64, avoiding a negative spacing
        // term.
        if (cardCount <= 0)
        {
            return ContentSideMargin * 2;
        }

        // Each card takes its width plus a margin on both sides, with one spacing gap between
        // neighbours; for 3 cards: 3 × (300 + 8) + 2 × 16 + 2 × 32 = 924 + 32 + 64 = 1020.
        return (cardCount * (CardWidthRequest + (CardMargin * 2))) + ((cardCount - 1) * CardSpacing)
            + (ContentSideMargin * 2);
    }

    /// <summary>Horizontal body margin.</summary>
    public const int ContentSideMargin = 32;

    /// <summary>Spacing between cards.</summary>
    public const int CardSpacing = 16;

    /// <summary>Per-side horizontal margin of each card.</summary>
    public const int CardMargin = 4;

    private void ApplyHero()
    {
        // The eyebrow is shown upper-cased with invariant culture, but visibility is tested on the
        // raw text, so whitespace hides it.
        _eyebrow.SetText((_eyebrowText ?? string.Empty).ToUpperInvariant());
        _eyebrow.Visible = !string.IsNullOrWhiteSpace(_eyebrowText);
        _headline.SetText(_headlineText ?? string.Empty);
        _headline.Visible = !string.IsNullOrWhiteSpace(_headlineText);
        _subhead.SetText(_subheadText ?? string.Empty);
        _subhead.Visible = !string.IsNullOrWhiteSpace(_subheadText);
    }

    private void Rebuild()
    {
        ApplyHero();

        // The next sibling is read before Remove, since a removed child no longer links to the
        // rest of the container.
        for (Widget? child = _cardsRow.GetFirstChild(); child is not null;)
        {
            Widget? next = child.GetNextSibling();
            _cardsRow.Remove(child);
            child = next;
        }

        // Cleared even when slots are null, so RefreshCtas never touches buttons that are no
        // longer shown.
        _ctas.Clear();
        if (_slots is null)
        {
            // Returning here leaves the container's last orientation as it was.
            return;
        }

        // Stack mode turns the row into a vertical column for narrow hosts; any other mode keeps
        // the horizontal row.
        bool vertical = _layoutMode == OfferLayoutMode.Stack;
        _cardsRow.SetOrientation(vertical ? Orientation.Vertical : Orientation.Horizontal);
        _cardsRow.Homogeneous = !vertical;

        foreach (OfferSlotCopy slot in RenderableSlots(_slots))
        {
            _cardsRow.Append(BuildCard(slot));
        }

        // Applies the current IsBusy and BusySlot to the freshly built buttons, which would
        // otherwise start enabled with their plain labels.
        RefreshCtas();
    }

    private Widget BuildCard(OfferSlotCopy slot)
    {
        Box card = GtkUi.Box(Orientation.Vertical, 8);
        // Fixed width plus side margins here are what NaturalContentWidth counts per card.
        card.WidthRequest = CardWidthRequest;
        card.MarginStart = CardMargin;
        card.MarginEnd = CardMargin;
        card.Valign = Align.Start;
        card.AddCssClass("card");

        Box pad = GtkUi.Box(Orientation.Vertical, 8);
        pad.MarginStart = 20;
        pad.MarginEnd = 20;
        pad.MarginTop = 20;
        pad.MarginBottom = 20;

        // The badge pill is optional and always sits above the title, painted with the theme cyan
        // behind a fixed text color.
        if (!string.IsNullOrEmpty(slot.Badge))
        {
            Label badge = new() { Halign = Align.Center };
            badge.AddCssClass("pill");
            badge.SetText(slot.Badge!);
            ApplyBg(badge, _theme.Cyan, "#0B0716");
            pad.Append(badge);
        }

        Box names = GtkUi.Box(Orientation.Horizontal, 6);
        names.Halign = Align.Center;
        Label title = new();
        title.AddCssClass("h2");
        title.SetText(slot.Title);
        names.Append(title);
        if (!string.IsNullOrEmpty(slot.Descriptor))
        {
            Label descriptor = new();
            descriptor.AddCssClass("muted");
            descriptor.SetText(slot.Descriptor!);
            names.Append(descriptor);
        }

        pad.Append(names);

        // Sections render in the order the slot lists them, so the copy model controls the card
        // layout; the title row, CTA and guarantee are placed outside this loop.
        foreach (OfferCardSection pillar in slot.Sections)
        {
            switch (pillar)
            {
                case OfferCardSection.Tagline:
                    AppendTagline(pad, slot);
                    break;
                case OfferCardSection.Price:
                    AppendPrice(pad, slot);
                    break;
                case OfferCardSection.Bullets:
                    // Compact cards keep tagline and price but leave out bullets.
                    if (!slot.Compact)
                    {
                        AppendBullets(pad, slot);
                    }

                    break;
                default:
                    // Every section value other than Tagline, Price and Bullets renders the bonus
                    // block and nudge, and Compact cards leave those out too.
                    if (!slot.Compact)
                    {
                        AppendExtra(pad, slot);
                    }

                    break;
            }
        }

        // The CTA always follows the sections, whatever the section list holds, so every card has
        // one button.
        AppendCta(pad, slot);

        if (slot.ShowsGuarantee)
        {
            Label guarantee = new() { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
            guarantee.AddCssClass("ok-text");
            guarantee.SetText("30-Day Money-Back Guarantee");
            pad.Append(guarantee);
        }

        card.Append(pad);
        return card;
    }

    private static void AppendTagline(Box pad, OfferSlotCopy slot)
    {
        if (!string.IsNullOrEmpty(slot.Tagline))
        {
            Label quip = new() { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
            quip.AddCssClass("muted");
            quip.SetText(slot.Tagline!);
            pad.Append(quip);
        }
    }

    private void AppendPrice(Box pad, OfferSlotCopy slot)
    {
        Box priceRow = GtkUi.Box(Orientation.Horizontal, 4);
        priceRow.Halign = Align.Center;
        priceRow.MarginTop = 6;
        Label price = new();
        price.AddCssClass("h1");
        // Only highlighted slots get the theme cyan on the big price; others keep the h1 style
        // color.
        if (slot.Highlighted)
        {
            ApplyFg(price, _theme.Cyan);
        }

        price.SetText(slot.PriceBig);
        priceRow.Append(price);
        if (!string.IsNullOrEmpty(slot.PriceUnit))
        {
            Label unit = new() { Valign = Align.End };
            unit.AddCssClass("muted");
            unit.SetText(slot.PriceUnit!);
            priceRow.Append(unit);
        }

        pad.Append(priceRow);
        if (!string.IsNullOrEmpty(slot.PriceSub))
        {
            Label sub = new() { Halign = Align.Center, Wrap = true, Justify = Justification.Center };
            sub.AddCssClass("muted");
            sub.SetText(slot.PriceSub!);
            pad.Append(sub);
        }
    }

    private void AppendBullets(Box pad, OfferSlotCopy slot)
    {
        Box bullets = GtkUi.Box(Orientation.Vertical, 4);
        bullets.MarginTop = 8;
        // One row per bullet: a check icon tinted with the theme cyan and a left-aligned wrapping
        // label.
        foreach (string bullet in slot.Bullets)
        {
            Box row = GtkUi.Box(Orientation.Horizontal, 6);
            Image crown = Image.NewFromIconName("emblem-ok-symbolic");
            crown.SetPixelSize(13);
            ApplyFg(crown, _theme.Cyan);
            Label line = new() { Halign = Align.Start, Wrap = true, Xalign = 0 };
            line.SetText(bullet);
            row.Append(crown);
            row.Append(line);
            bullets.Append(row);
        }

        pad.Append(bullets);
    }

    private void AppendExtra(Box pad, OfferSlotCopy slot)
    {
        // Bonus and nudge are each optional and independent; a slot with neither adds nothing
        // here.
        OfferBonus? bonus = slot.Bonus;
        if (bonus is not null)
        {
            pad.Append(BuildBonus(bonus));
        }

        OfferNudge? nudge = slot.Nudge;
        if (nudge is not null)
        {
            Label hint = new()
            {
                Halign = Align.Center,
                Wrap = true,
                Justify = Justification.Center,
                MarginTop = 6,
            };
            hint.AddCssClass("muted");
            // With no lead text only the link text is shown; otherwise the two are joined by one
            // space.
            hint.SetText(string.IsNullOrEmpty(nudge.Lead)
                ? nudge.LinkText
                : $"{nudge.Lead} {nudge.LinkText}");
            pad.Append(hint);
        }
    }

    private void AppendCta(Box pad, OfferSlotCopy slot)
    {
        Button cta = Button.NewWithLabel(slot.Cta);
        cta.Hexpand = true;
        cta.MarginTop = 8;
        // Unknown variants fall back to the default CTA style class.
        cta.AddCssClass(slot.CtaVariant switch
        {
            OfferCtaVariant.Ghost => "cta-ghost",
            OfferCtaVariant.Loud => "cta-loud",
            _ => "cta-default",
        });
        // The click handler uses this copy of the slot to report which card was clicked.
        OfferSlotCopy captured = slot;
        cta.OnClicked += (_, _) =>
        {
            // A click is ignored while the view is busy or while this very slot is the busy one,
            // even if its button still takes input.
            if (_isBusy || _busySlot == captured.Slot)
            {
                return;
            }

            SlotPurchaseRequested?.Invoke(this, new OfferSlotEventArgs(captured.Slot, captured));
        };
        // Recorded so RefreshCtas can later swap this button's label and sensitivity without a
        // rebuild.
        _ctas.Add((slot.Slot, cta, slot.Cta));
        pad.Append(cta);
    }

    private Widget BuildBonus(OfferBonus bonus)
    {
        Box container = GtkUi.Box(Orientation.Vertical, 4);
        container.MarginTop = 8;
        container.AddCssClass("card");

        Box inner = GtkUi.Box(Orientation.Vertical, 4);
        inner.MarginStart = 12;
        inner.MarginEnd = 12;
        inner.MarginTop = 10;
        inner.MarginBottom = 10;

        Label headline = new() { Halign = Align.Start, Wrap = true, Xalign = 0 };
        headline.SetText(bonus.Headline);
        inner.Append(headline);

        // One row per bonus app, in list order; MoreLine, ValuePill and Footer are each added only
        // when non-empty.
        foreach (BonusApp app in bonus.Apps)
        {
            inner.Append(BuildBonusAppRow(app));
        }

        if (!string.IsNullOrEmpty(bonus.MoreLine))
        {
            Label more = new() { Halign = Align.Start };
            more.AddCssClass("accent");
            more.SetText(bonus.MoreLine!);
            inner.Append(more);
        }

        if (!string.IsNullOrEmpty(bonus.ValuePill))
        {
            Label pill = new() { Halign = Align.Start };
            pill.AddCssClass("pill");
            ApplyBg(pill, _theme.Cyan, "#0B0716");
            pill.SetText(bonus.ValuePill!);
            inner.Append(pill);
        }

        if (!string.IsNullOrEmpty(bonus.Footer))
        {
            Label footer = new() { Halign = Align.Start, Wrap = true, Xalign = 0 };
            footer.AddCssClass("muted");
            footer.SetText(bonus.Footer!);
            inner.Append(footer);
        }

        container.Append(inner);
        return container;
    }

    private Widget BuildBonusAppRow(BonusApp app)
    {
        Box row = GtkUi.Box(Orientation.Horizontal, 8);
        row.MarginTop = 2;
        row.MarginBottom = 2;

        // With no icon loaded for the slug, the row falls back to a 28-wide letter label so rows
        // stay aligned.
        Texture? icon = GtkUi.LoadOfferIcon(app.Slug);
        if (icon is not null)
        {
            Image image = Image.NewFromPaintable(icon);
            image.SetPixelSize(28);
            image.Valign = Align.Center;
            row.Append(image);
        }
        else
        {
            Label fallback = new() { WidthRequest = 28, Valign = Align.Center };
            fallback.AddCssClass("accent");
            // Fallback shows the first character of the name upper-cased, or a bullet when the
            // name is null or empty.
            fallback.SetText(string.IsNullOrEmpty(app.Name)
                ? "•"
                : app.Name.Substring(0, 1).ToUpperInvariant());
            row.Append(fallback);
        }

        Box names = GtkUi.Box(Orientation.Vertical, 0);
        names.Valign = Align.Center;
        (string name, string? sub) = BonusAppLines(app);
        Label nameLabel = new() { Halign = Align.Start, Xalign = 0 };
        nameLabel.SetText(name);
        names.Append(nameLabel);
        if (!string.IsNullOrEmpty(sub))
        {
            Label subLabel = new() { Halign = Align.Start, Xalign = 0 };
            subLabel.AddCssClass("muted");
            subLabel.SetText(sub!);
            names.Append(subLabel);
        }

        row.Append(names);
        return row;
    }

    private void RefreshCtas()
    {
        // The footer buttons follow only IsBusy; BusySlot alone does not disable them.
        _syncButton.Sensitive = !_isBusy;
        _signOutButton.Sensitive = !_isBusy;

        foreach ((OfferSlot slot, Button button, string cta) in _ctas)
        {
            // The busy slot's button shows the waiting text and is disabled while other cards keep
            // their labels; for example with BusySlot set and IsBusy false, only that one card's
            // button is insensitive.
            bool busy = _busySlot == slot;
            button.SetLabel(busy ? "One sec…" : cta);
            button.Sensitive = !_isBusy && !busy;
        }
    }

    /// <summary>
    /// background-image is cleared so the inline color isn't hidden behind a background image from
    /// the stylesheet.
    /// </summary>
    private static void ApplyBg(Widget w, string bgHex, string fgHex) =>
        GtkUi.AddInlineCss(w, $"* {{ background-image:none; background-color:{bgHex}; color:{fgHex}; }}");

    private static void ApplyFg(Widget w, string fgHex) =>
        GtkUi.AddInlineCss(w, $"* {{ color:{fgHex}; }}");
}

/// <summary>Slot chosen in the offer.</summary>
public sealed record OfferSlotEventArgs(OfferSlot Slot, OfferSlotCopy Copy);
