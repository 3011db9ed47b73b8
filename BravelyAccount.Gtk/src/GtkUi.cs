namespace BravelyAccountGtk;

using System.Runtime.CompilerServices;
using BravelyAccount.Offer;
using Gdk;
using Gio;
using GLib;
using Gtk;
using SkiaSharp;
using Switch = Gtk.Switch;

/// <summary>Gtk + shared <see cref="OfferTheme" /> tokens ↔︎ SkiaSharp / Gtk4 CSS brushes, colors, labels.</summary>
public static class GtkUi
{
    // Gtk's application style-provider priority.
    private const uint AppButtonPriority = 600;

    public static readonly GObject.ConstructArgument[] NoArgs = System.Array.Empty<GObject.ConstructArgument>();

    public static SKColor Sk( string? hexOrRgba, byte fallbackAlpha = 255 )
    {
        ( byte r, byte g, byte b, byte a ) = ParseRgba( hexOrRgba );

        // Only a fully opaque parse result takes fallbackAlpha; an explicit alpha in the string
        // always wins.
        return new SKColor( r, g, b, a == 255 && fallbackAlpha != 255 ? fallbackAlpha : a );
    }

    public static RGBA Rgba( string? hexOrRgba )
    {
        ( byte r, byte g, byte b, byte a ) = ParseRgba( hexOrRgba );

        // Each channel is divided by 255, e.g. 255 becomes 1.0 and 128 becomes about 0.502.
        return new RGBA { Red = r / 255f, Green = g / 255f, Blue = b / 255f, Alpha = a / 255f };
    }

    public static SKColor SkA( string hex, byte alpha )
    {
        ( byte r, byte g, byte b, _ ) = ParseRgba( hex );

        return new SKColor( r, g, b, alpha );
    }

    // #RRGGBB, #AARRGGBB, or "rgba(r,g,b,alpha)" where `alpha` is 0..1 — the forms
    // the family palette actually speaks ("rgba(255,107,90,0.55)"). The rgba() branch sits BEFORE the
    // hex parse or a rgba string never matches its own parse.
    private static (byte R, byte G, byte B, byte A) ParseRgba( string? s )
    {
        // Null, empty or whitespace falls back to opaque black, like every unparseable input
        // below.
        if ( string.IsNullOrWhiteSpace( s ) )
        {
            return ( 0, 0, 0, 255 );
        }

        s = s.Trim();

        // A malformed rgba() string is not rejected here; it falls through to the hex parse and
        // then to the black default.
        if ( s.StartsWith( "rgba(", StringComparison.OrdinalIgnoreCase ) && s.EndsWith( ')' ) )
        {
            string[] parts = s[ 5..^1 ].Split( ',' );

            if ( parts.Length == 4
                 && byte.TryParse( parts[ 0 ].Trim(), out byte pr )
                 && byte.TryParse( parts[ 1 ].Trim(), out byte pg )
                 && byte.TryParse( parts[ 2 ].Trim(), out byte pb )
                 && double.TryParse( parts[ 3 ].Trim(),
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     out double alpha ) )
            {
                // Alpha is a 0..1 fraction scaled to a byte and clamped, e.g. 0.55 → 140, and 1.5
                // → 255.
                return ( pr, pg, pb, (byte)Math.Clamp( Math.Round( alpha * 255d ), 0d, 255d ) );
            }
        }

        string hex = s.StartsWith( '#' ) ? s[ 1.. ] : s;

        try
        {
            // The eight-digit form is ARGB: the first pair is alpha, not red.
            if ( hex.Length == 8 )
            {
                return ( Convert.ToByte( hex[ 2..4 ], 16 ),
                         Convert.ToByte( hex[ 4..6 ], 16 ),
                         Convert.ToByte( hex[ 6..8 ], 16 ),
                         Convert.ToByte( hex[ 0..2 ], 16 ) );
            }

            if ( hex.Length == 6 )
            {
                return ( Convert.ToByte( hex[ 0..2 ], 16 ),
                         Convert.ToByte( hex[ 2..4 ], 16 ),
                         Convert.ToByte( hex[ 4..6 ], 16 ),
                         255 );
            }
        }
        catch
        {
            // fall through
        }

        // Any length other than 6 or 8, and any bad digit, gives opaque black.
        return ( 0, 0, 0, 255 );
    }

    /// <summary>Whether the running Gtk clients draw with a light surface rather than dark.</summary>
    /// <remarks>
    ///     Set by <see cref="DeclareScheme" /> and by <see cref="BuildAppCss" />; it decides which
    ///     <c>_on</c> foreground text sits on an accent fill.
    /// </remarks>
    public static bool IsLightSurface { get; private set; }

    /// <summary>Declares the scheme the whole CSS basis is being drawn for, instead of assuming one.</summary>
    public static void DeclareScheme( bool isLight ) => IsLightSurface = isLight;

    public static string BuildAppCss( OfferTheme? theme, bool isLight = false )
    {
        // With no theme, the empty-slug theme supplies the accent and ink values.
        OfferTheme t = theme ?? OfferTheme.For( string.Empty );
        string accent = t.Accent;

        // Building the sheet also sets the scheme flag, so calling BuildAppCss alone changes
        // IsLightSurface as a side effect.
        IsLightSurface = isLight;

        string stroke     = t.Stroke( OfferInkRole.Primary, isLight );
        string accentInk  = t.Ink( OfferInkRole.Primary, isLight );

        string surface   = isLight ? "#FAFAFA" : "#18181B";
        string raised    = isLight ? "#F1F1F4" : "#1A1A1F";
        string card      = isLight ? "#FFFFFF" : "#1F1F24";
        string hairline  = isLight ? "#D9DCE0" : "rgba(255,255,255,0.10)";
        string plainInk  = isLight ? "#1F1A14" : "#FFFFFF";
        string mutedInk  = isLight ? "#6B6B70" : "rgba(255,255,255,0.68)";
        // The fill foreground stays fixed across both schemes, since the accent fill reads the
        // same on light and dark.
        string deepInk   = "#0B0716";

        // One shared sheet for both schemes: a light state swaps these values instead of a second
        // stylesheet that drifts out of step. The foreground on an accent FILL is deep ink on both
        // schemes.
        return $$"""
                 window, .bravely-root {
                     background-color: {{surface}};
                     color: {{plainInk}};
                     font-family: 'Inter', 'Cantarell', sans-serif;
                 }
                 .surface { background-color: {{raised}}; }
                 .card {
                     background-color: {{card}};
                     border: 1px solid {{hairline}};
                     border-radius: 10px;
                 }
                 .muted { color: {{mutedInk}}; }
                 .accent { color: {{accentInk}}; }
                 .h1 { font-size: 30px; font-weight: 800; color: {{(isLight ? accentInk : plainInk)}}; }
                 .h2 { font-size: 18px; font-weight: 700; }
                 .section-title { font-size: 10px; font-weight: 700; opacity: 0.45; }
                 .status { font-size: 11px; }
                 .cta-loud {
                     background-image: none;
                     background-color: {{accent}};
                     color: {{deepInk}};
                     font-weight: 700;
                     border-radius: 8px;
                     padding: 10px 18px;
                 }
                 .cta-ghost {
                     background: transparent;
                     color: {{accentInk}};
                     border: 1px solid {{stroke}};
                     border-radius: 8px;
                     padding: 10px 18px;
                 }
                 .cta-default {
                     background-image: none;
                     background-color: {{accent}};
                     color: {{deepInk}};
                     font-weight: 600;
                     border-radius: 8px;
                     padding: 10px 18px;
                 }
                 .tile-selected { outline: 2px solid {{stroke}}; }
                 .pill { border-radius: 999px; padding: 2px 10px; font-size: 11px; font-weight: 700; }
                 .error-text { color: #FF3B30; }
                 .ok-text { color: #34C759; }
                 .value { font-weight: 600; }
                 .code-mono { font-family: 'JetBrains Mono','Cascadia Mono',monospace; font-weight: 700; font-size: 26px; }
                 .btn-secondary { background: transparent; border: 1px solid {{hairline}}; border-radius: 8px; color: {{plainInk}}; padding: 8px 14px; }
                 /* The family-standard SETTINGS LINK ROW (#749, #754). Contact Support / Report
                    an Issue / Privacy Policy / Terms of Service are the same four rows in every
                    Linux client, and each client had hand-rolled its own treatment because the
                    shared sheet never defined one. Three of them reached for GTK's own 'flat'
                    class, which means 'paint no chrome' by definition, so those rows rendered as
                    bare text directly above a properly bordered button on the SAME screen. The
                    row is declared once here as a calm bordered secondary - the raised surface
                    plus the family hairline - and is built through GtkUi.LinkRow so every client
                    matches. Colour ONLY, no padding / radius / min-height: the row then inherits
                    the same metrics as the plain buttons beside it in the same list, which is the
                    whole point (the reporter's screen had these rows directly above a normal
                    bordered button). Deliberately SCOPED to the class: a widget that does not opt
                    in is untouched, unlike a bare button rule, which would repaint every toolbar,
                    dialog and sign-in button across all nine Linux clients. */
                 .link-row {
                     background-image: none;
                     background-color: {{raised}};
                     border: 1px solid {{hairline}};
                     color: {{plainInk}};
                 }
                 /* An app sheet that declares a generic button:hover (specificity 0,1,1) would
                    otherwise outrank a plain .link-row (0,1,0) and strip the row on hover. */
                 .link-row:hover {
                     background-image: none;
                     background-color: {{(isLight ? "#E4E4EA" : "#2A2A31")}};
                     color: {{plainInk}};
                 }
                 .link-row label { color: inherit; }
                 /* Toggle switches. The sheet used to RECOLOUR the trough and nothing else, so
                    every client inherited the SYSTEM theme's switch geometry and rendered a
                    square block with a check glyph instead of a pill. Shape, both states
                    and the knob are declared here so all nine Linux clients share ONE toggle;
                    only the ACCENT differs per app, which is what keeps them recognisable. */
                 switch {
                     min-width: 44px;
                     min-height: 24px;
                     padding: 2px;
                     border-radius: 9999px;
                     background-color: {{hairline}};
                     background-image: none;
                     border: 1px solid {{hairline}};
                     color: {{plainInk}};
                 }
                 switch > slider {
                     min-width: 20px;
                     min-height: 20px;
                     border-radius: 9999px;
                     background-color: {{plainInk}};
                     background-image: none;
                     border: 1px solid rgba(0,0,0,0.2);
                     box-shadow: 0 1px 3px rgba(0,0,0,0.5);
                 }
                 switch:hover { border-color: {{stroke}}; }
                 switch:checked {
                     background-color: {{accent}};
                     background-image: none;
                     border-color: {{accent}};
                     color: {{deepInk}};
                 }
                 switch:checked > slider {
                     background-color: {{deepInk}};
                     border-color: rgba(0,0,0,0.2);
                 }
                 /* A switch also owns two icon nodes. Some themes paint an on/off glyph into
                    them, which reads as a check box inside the pill; keep the trough clean. */
                 switch > image { color: transparent; }
                 checkbutton check:checked { background-color: {{accent}}; color: {{deepInk}}; }
                 entry { background-color: {{card}}; border-radius: 6px; color: {{plainInk}}; }
                 /* Settings/main tab strips. window{color:#FFF} makes tab labels inherit white, and a
                    tab strip otherwise takes the SYSTEM theme's light background -> white-on-white,
                    unreadable tabs on Linux (#501 #505 #507 #509 #510). Style every tab surface
                    explicitly: GtkNotebook headers, StackSwitcher/StackSidebar, plus a shared
                    .bravely-tabbar / .bravely-tab pair for apps that build a bespoke tab row. */
                 notebook > header { background-color: {{raised}}; border-color: {{hairline}}; }
                 notebook > header > tabs > tab { color: {{mutedInk}}; background-color: transparent; padding: 6px 12px; }
                 notebook > header > tabs > tab:hover { color: {{plainInk}}; }
                 notebook > header > tabs > tab:checked { color: {{plainInk}}; box-shadow: inset 0 -2px {{accent}}; }
                 notebook > header > tabs > tab image, notebook > header > tabs > tab label { color: inherit; }
                 notebook > stack { background-color: {{surface}}; }
                 stackswitcher { background-color: {{raised}}; }
                 stackswitcher > button { color: {{mutedInk}}; background-color: transparent; }
                 stackswitcher > button:checked { color: {{plainInk}}; box-shadow: inset 0 -2px {{accent}}; }
                 stacksidebar > list { background-color: {{raised}}; }
                 stacksidebar > list > row { color: {{mutedInk}}; }
                 stacksidebar > list > row:selected { background-color: {{card}}; color: {{plainInk}}; }
                 .bravely-tabbar { background-color: {{raised}}; border-bottom: 1px solid {{hairline}}; }
                 .bravely-tab { color: {{mutedInk}}; background-color: transparent; padding: 6px 14px; }
                 .bravely-tab:hover { color: {{plainInk}}; }
                 .bravely-tab:checked, .bravely-tab.active, .bravely-tab.selected { color: {{plainInk}}; box-shadow: inset 0 -2px {{accent}}; background-color: transparent; }
                 .bravely-tab image, .bravely-tab label { color: inherit; }
                 """;
    }

    /// <summary>Installs CSS on the default display; silently skipped where there is none.</summary>
    public static void ApplyCssToDisplay( string css )
    {
        try
        {
            CssProvider provider = CssProvider.New();
            // LoadFromData takes a UTF-8 byte count, not a character count, so non-ASCII CSS such
            // as font names is not cut short.
            provider.LoadFromData( css, System.Text.Encoding.UTF8.GetByteCount( css ) );

            Gdk.Display? display = Gdk.Display.GetDefault();

            if ( display is not null )
            {
                // Application priority lets this sheet override the system theme, while
                // widget-level providers can still sit above it.
                StyleContext.AddProviderForDisplay( display, provider, AppButtonPriority );
            }
        }
        catch
        {
            // health / CI
        }
    }

    /// <summary>Tells the window's toolkit which scheme its surfaces are drawn in.</summary>
    /// <remarks>
    ///     This is what decides the theme of the widgets the CSS does NOT repaint — headerbars, menus,
    ///     dialogs, titlebars. A missing <c>Gtk.Settings</c> (headless) is tolerated.
    /// </remarks>
    public static void ApplyWindowScheme( bool isDark )
    {
        try
        {
            Gtk.Settings? settings = Gtk.Settings.GetDefault();

            if ( settings is not null )
            {
                settings.GtkApplicationPreferDarkTheme = isDark;
            }
        }
        catch
        {
            // Best-effort; CSS already paints the surfaces.
        }
    }

    /// <summary>
    ///     The Linux clients' one shared theme entry point: paint the shared CSS basis with the offer
    ///     accent for the declared scheme at <see cref="AppButtonPriority" />, then tell the toolkit
    ///     which scheme it is.
    /// </summary>
    public static void ApplyAppTheme( OfferTheme theme, bool isLight = false )
    {
        ApplyCssToDisplay( BuildAppCss( theme, isLight ) );
        // The toolkit gets the inverse of isLight, so headerbars and dialogs match the painted
        // surfaces.
        ApplyWindowScheme( !isLight );
    }

    /// <summary>Whether a <see cref="ParseRgba" /> value's background is dark — drives which toolkit scheme follows.</summary>
    public static bool IsDarkColor( string? hexOrRgba )
    {
        ( byte r, byte g, byte b, _ ) = ParseRgba( hexOrRgba );
        // Weighted sum of the unlinearised channels with Rec. 709 weights, e.g. pure red gives
        // 0.2126 and counts as dark, pure white gives 1.0.
        double luminance = ( 0.2126 * r + 0.7152 * g + 0.0722 * b ) / 255d;

        return luminance < 0.5;
    }

    /// <summary>Inline CSS on a widget (class or element selector inside the declaration block).</summary>
    public static void AddInlineCss( Widget w, string css )
        => AddInlineCss( w, css, AppButtonPriority );

    /// <summary>Inline CSS on a widget at a chosen style-provider priority.</summary>
    public static void AddInlineCss( Widget w, string css, uint priority )
    {
        CssProvider provider = CssProvider.New();
        provider.LoadFromData( css, System.Text.Encoding.UTF8.GetByteCount( css ) );
        // Scoped to this widget's style context; it does not affect other widgets.
        w.GetStyleContext().AddProvider( provider, priority );
    }

    public static string ToHex( RGBA c )
    {
        // Truncates rather than rounds, so a channel of 0.999 becomes 0xFE, and alpha is dropped.
        int r = (int)( c.Red * 255f );
        int g = (int)( c.Green * 255f );
        int b = (int)( c.Blue * 255f );

        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    ///     The brand app icon painted on the dashboard — a PNG embedded in this assembly.
    /// </summary>
    /// <param name="slug">Offer slug (AsaPDF, PrintScreenly, DiskAroo, Scry, Stickily, Markdly, TerminalTags, SayCopyPaste, Todoingly).</param>
    /// <returns>The app icon, or null for an unknown slug (the caller falls back to a letter mark).</returns>
    public static Texture? LoadOfferIcon( string? slug )
    {
        string s = ( slug ?? string.Empty ).ToLowerInvariant();

        // Known slugs only, matched case-insensitively; resource names use the lowercased slug.
        return s is "scry" or "printscreenly" or "asapdf" or "diskaroo" or "stickily" or "markdly" or "terminaltags" or "saycopypaste"
                   or "todoingly"
                   ? LoadEmbeddedTexture( "BravelyAccount.Gtk.OfferIcons." + s + ".png" )
                   : null;
    }

    /// <summary>An embedded manifest image resource on this assembly as a <see cref="Texture" />, or null when absent.</summary>
    public static Texture? LoadEmbeddedTexture( string manifestResourceName )
    {
        try
        {
            using Stream? s = typeof( GtkUi ).Assembly.GetManifestResourceStream( manifestResourceName );

            if ( s is null )
            {
                return null;
            }

            using MemoryStream ms = new();
            s.CopyTo( ms );
            // The whole resource is copied into memory because the texture is decoded from bytes,
            // not from a stream.
            return Gdk.Texture.NewFromBytes( GLib.Bytes.New( ms.ToArray() ) );
        }
        catch
        {
            return null;
        }
    }

    /// <summary>An embedded manifest image resource on a caller-owned assembly as a <see cref="Texture" />, or null when absent.</summary>
    /// <remarks>
    ///     <see cref="LoadEmbeddedTexture(string)" /> reads this library's own assembly; art a consumer ships
    ///     in its own project has to come in through the consumer's assembly.
    /// </remarks>
    public static Texture? LoadEmbeddedTexture( System.Reflection.Assembly assembly, string manifestResourceName )
    {
        try
        {
            using Stream? s = assembly.GetManifestResourceStream( manifestResourceName );

            if ( s is null )
            {
                return null;
            }

            using MemoryStream ms = new();
            s.CopyTo( ms );
            return Gdk.Texture.NewFromBytes( GLib.Bytes.New( ms.ToArray() ) );
        }
        catch
        {
            return null;
        }
    }

    public static SKColor ThemeColor( OfferTheme? theme, Func<OfferTheme, string?> selector, string fallback )
        => Sk( theme is null ? fallback : selector( theme ) );

    public static Label LeadLabel( string text, bool expand = true )
    {
        Label label = Label.New( text );
        label.Halign = Align.Start;
        label.Hexpand = expand;

        return label;
    }

    // Shared settings-row builder: one builder pins the switch wiring and its suppression
    // behaviour instead of each client repeating it inline.
    /// <summary>
    ///     Builds a label + <see cref="Gtk.Switch" /> row calling <paramref name="onToggled" /> with the new
    ///     state ON USER ACTION only (see the suppression note below) and a section <paramref name="initial" /> state.
    /// </summary>
    public static Box SwitchRow( string label, bool initial, System.Action<bool> onToggled, out Switch toggle )
    {
        Box row = Gtk.Box.New( Orientation.Horizontal, 8 );

        // Wrapping prevents a long label from forcing the settings window wider than the screen.
        Gtk.Label name = new() { Halign = Gtk.Align.Start, Hexpand = true, Wrap = true, Xalign = 0 };
        name.SetText( label );
        row.Append( name );

        Switch toggleSwitch = new() { Valign = Align.Center };

        // Programmatic sets must not emit. Gtk raises the state change from the user's own flip AND
        // from SetActive, so an unsuppressed programmatic set would read as a user flip.
        StrongBox<bool> suppressed = new( false );
        // Registered before the initial SetActive so later SetSwitchValue calls can find this
        // switch's flag; the weak table lets the entry go with the widget.
        SuppressedWrites.Add( toggleSwitch, suppressed );

        // Set before the handler is attached, so the initial state never reaches onToggled.
        toggleSwitch.SetActive( initial );
        toggleSwitch.OnStateSet += ( _, e ) =>
                                   {
                                       if ( !suppressed.Value )
                                       {
                                           onToggled( e.State );
                                       }

                                       // Returning false lets GTK apply the new state itself; true
                                       // would block the flip.
                                       return false;
                                   };
        row.Append( toggleSwitch );

        toggle = toggleSwitch;

        return row;
    }

    public static Box SwitchRow( string label, bool initial, System.Action<bool> onToggled )
        => SwitchRow( label, initial, onToggled, out _ );

    // Kept PER-WIDGET, so a programmatic set mutes only that switch's callback.
    private static readonly ConditionalWeakTable<Switch, StrongBox<bool>> SuppressedWrites = new();

    /// <summary>
    ///     A settings link row: a bordered <c>.link-row</c> push button for the client's settings footer
    ///     (issues #749 #754), as opposed to a <see cref="SwitchRow" /> setting.
    /// </summary>
    public static Button LinkRow( string label, System.Action onClick )
    {
        Button button = Button.NewWithLabel( label );

        // NOT "flat": that class means "paint no chrome at all", which is precisely the bug — three
        // rows on the reporter's screen lost every bit of their border and read as bare text
        // floating above a properly drawn button. A calm secondary IS bordered, so the row reuses
        // that exact family idiom.
        button.AddCssClass( "link-row" );
        button.OnClicked += ( _, _ ) => onClick();

        return button;
    }

    /// <summary>
    ///     Programmatic value set that does not fire the row's toggle callback.
    /// </summary>
    public static void SetSwitchValue( Switch toggle, bool value )
    {
        // Setting the same value emits nothing, so it returns early; a null switch is ignored.
        if ( toggle is null || toggle.GetActive() == value )
        {
            return;
        }

        // A switch not built by SwitchRow has no flag, so its set goes through unmuted.
        if ( SuppressedWrites.TryGetValue( toggle, out StrongBox<bool>? suppressed ) )
        {
            suppressed.Value = true;

            try
            {
                toggle.SetActive( value );
            }
            finally
            {
                // Cleared in finally so an exception from a handler cannot leave the switch muted
                // for good.
                suppressed.Value = false;
            }
        }
        else
        {
            toggle.SetActive( value );
        }
    }

    /// <summary>Sets a box's orientation and spacing.</summary>
    public static void ConfigureBox( Box box, Orientation orientation, int spacing )
    {
        box.SetOrientation( orientation );
        box.SetSpacing( spacing );
    }

    public static Box Box( Orientation orientation, int spacing ) => Gtk.Box.New( orientation, spacing );
}
