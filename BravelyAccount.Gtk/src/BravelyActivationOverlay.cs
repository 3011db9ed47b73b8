using System;
using BravelyAccount.Offer;
using Gtk;

namespace BravelyAccountGtk;

/// <summary>
/// The centred "activating your purchase" state. A dimmed scrim with a small card:
/// a spinner, a header, the reassurance detail, and a <em>continue in the background</em>
/// escape.
///
/// It is deliberately neutral: no offer theme, no accent. The scrim's colour is fixed.
/// </summary>
public sealed class BravelyActivationOverlay : Box
{
    private readonly Spinner _spinner;
    private readonly Label _header;
    private readonly Label _detail;
    private readonly Button _escape;

    /// <summary>The viewer chose to carry on in the background.</summary>
    public event Action? ContinueInBackgroundRequested;

    /// <param name="theme">
    /// Not used; this overlay is deliberately neutral.
    /// </param>
    public BravelyActivationOverlay(OfferTheme? theme = null) : base(GtkUi.NoArgs)
    {
        GtkUi.ConfigureBox(this, Orientation.Vertical, 0);
        Hexpand = true;
        Vexpand = true;
        // Covers the whole window.
        Halign = Align.Fill;
        Valign = Align.Fill;
        // Starts hidden; the spinner only runs once Show is called, so nothing animates while the
        // overlay is off screen.
        Visible = false;
        AddCssClass("bravely-activation-scrim");
        // The scrim's colour is set here inline rather than from an offer theme, so every offer
        // gets the same dimming.
        AddScrimCss();

        var panal = GtkUi.Box(Orientation.Vertical, 12);
        panal.Halign = Align.Center;
        panal.Valign = Align.Center;
        panal.MarginStart = 24;
        panal.MarginEnd = 24;
        panal.MarginTop = 24;
        panal.MarginBottom = 24;
        // The card sits centred on the full-window scrim; the 24px margins keep it off the window
        // edges on narrow windows.
        panal.AddCssClass("card");

        var column = GtkUi.Box(Orientation.Vertical, 12);
        column.MarginStart = 28;
        column.MarginEnd = 28;
        column.MarginTop = 24;
        column.MarginBottom = 24;
        column.Halign = Align.Center;

        _spinner = new Spinner { Halign = Align.Center, WidthRequest = 28, HeightRequest = 28 };
        column.Append(_spinner);

        _header = new Label { Halign = Align.Center };
        _header.AddCssClass("h2");
        _header.SetText("Activating your purchase…");
        column.Append(_header);

        _detail = new Label { Halign = Align.Center, Wrap = true, Justify = Justification.Center, MaxWidthChars = 44 };
        _detail.AddCssClass("muted");
        _detail.SetText("Hang tight while we confirm your purchase.");
        column.Append(_detail);

        _escape = Button.NewWithLabel("Continue in background");
        _escape.AddCssClass("flat");
        _escape.AddCssClass("accent");
        _escape.Halign = Align.Center;
        _escape.MarginTop = 6;
        // The overlay only reports the choice; hiding itself or carrying on with the purchase is
        // up to the subscriber.
        _escape.OnClicked += (_, _) => ContinueInBackgroundRequested?.Invoke();
        column.Append(_escape);

        panal.Append(column);
        Append(panal);
    }

    /// <summary>The headline. <c>null</c> clears it.</summary>
    public string Header
    {
        set => _header.SetText(value ?? string.Empty);
    }

    /// <summary>The reassurance line. <c>null</c> clears it.</summary>
    public string Detail
    {
        set => _detail.SetText(value ?? string.Empty);
    }

    /// <summary>The escape button's label (the default is <c>continue in background</c>).</summary>
    public string ContinueText
    {
        // A null label falls back to the default wording rather than leaving the button blank.
        set => _escape.SetLabel(value ?? "Continue in background");
    }

    /// <summary>Shows or hides the overlay, spinner included.</summary>
    public bool IsBusy
    {
        get => Visible;
        set
        {
            // Routed through Show and Hide so the spinner starts and stops in step with
            // visibility.
            if (value) Show();
            else Hide();
        }
    }

    /// <summary>Shows the overlay and starts the spinner.</summary>
    public new void Show()
    {
        // Visible first, then the spinner, so the spinner never runs on a hidden widget.
        Visible = true;
        _spinner.Start();
    }

    /// <summary>Stops the spinner and hides the overlay.</summary>
    public new void Hide()
    {
        // Stopped before hiding, the reverse of Show.
        _spinner.Stop();
        Visible = false;
    }

    /// <summary>
    /// The scrim's own visual weight, owned here.
    /// </summary>
    private void AddScrimCss() => GtkUi.AddInlineCss(this,
        ".bravely-activation-scrim { background-color: rgba(8,7,17,0.78); }");
}
