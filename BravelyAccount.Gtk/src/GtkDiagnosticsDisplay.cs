namespace BravelyAccountGtk;

using BravelyAccount.Diagnostics;

/// <summary>Display facts for diagnostics guidance in the Gtk app.</summary>
public static class GtkDiagnosticsDisplay
{
    // The shared empty instance stands for "no facts" until a window has been measured.
    private static readonly IReadOnlyDictionary<string, object> None = new Dictionary<string, object>();

    // Published on the UI thread and read by diagnostics on other threads, hence `Volatile`.
    private static IReadOnlyDictionary<string, object> cached = None;

    /// <summary>
    ///     Publishes <see cref="Facts" /> for the display a window lives on, refreshes them whenever the
    ///     window maps, and installs the display input probe.
    /// </summary>
    public static void Attach( BravelyDiagnostics diagnostics, Gtk.Window window )
    {
        ArgumentNullException.ThrowIfNull( window );

        Attach( diagnostics );
        // Published once now so facts exist even if the window is already mapped and the OnMap
        // handler never fires.
        Refresh( window );
        // Each map republishes, since a window can open on a different monitor or scale than it
        // was measured on.
        window.OnMap += ( _, _ ) => Refresh( window );
        // The probe is null off X11, so the diagnostics receive "no probe" rather than a failing
        // one.
        diagnostics.SetDisplayInputProbe( GtkDisplayInputProbe.ForDefaultDisplay() );
    }

    /// <summary>Registers the cached display facts as the diagnostics' display environment.</summary>
    public static void Attach( BravelyDiagnostics diagnostics )
    {
        ArgumentNullException.ThrowIfNull( diagnostics );

        // Passes the reader, not a snapshot, so later Refresh calls are visible to the diagnostics
        // without re-registering.
        diagnostics.SetDisplayEnvironment( Current );
    }

    /// <summary>Re-publish after <c>present()</c>; density can migrate displays during startup.</summary>
    public static void Refresh( Gtk.Window window ) => Publish( Facts( window ) );

    internal static IReadOnlyDictionary<string, object> Current() => Volatile.Read( in cached );

    /// <summary>
    /// The whole dictionary is swapped as one reference; readers see either the old set or the new
    /// one, never a half-built mix.
    /// </summary>
    internal static void Publish( IReadOnlyDictionary<string, object> facts ) => Volatile.Write( ref cached, facts );

    /// <summary>Display-current quantities guidance needs, from the window's display.</summary>
    /// <remarks>Silent empty on failure: a toolkit without monitor metadata must not break diagnostics.</remarks>
    public static IReadOnlyDictionary<string, object> Facts( Gtk.Window window )
    {
        try
        {
            uint major = Gtk.Functions.GetMajorVersion();
            uint minor = Gtk.Functions.GetMinorVersion();
            uint micro = Gtk.Functions.GetMicroVersion();

            Gdk.Display? display = window.GetDisplay();
            Gio.ListModel? monitors = display?.GetMonitors();
            uint monitorCount = monitors?.GetNItems() ?? 0;
            Gdk.Surface? surface = window.GetSurface();
            // Before the window has a surface there is no monitor to ask, so the first listed
            // monitor stands in.
            Gdk.Monitor? monitor = surface is null ? null : display?.GetMonitorAtSurface( surface );
            if ( monitor is null && monitorCount > 0 )
            {
                monitor = monitors?.GetObject( 0 ) as Gdk.Monitor;
            }

            // A missing monitor leaves width, height and scale at 0, which FactsFrom treats as
            // unreported.
            Gdk.Rectangle? geometry = monitor?.Geometry;

            return FactsFrom( major,
                              minor,
                              micro,
                              (int)monitorCount,
                              geometry?.Width ?? 0,
                              geometry?.Height ?? 0,
                              monitor?.ScaleFactor ?? 0 );
        }
        catch ( Exception ex ) when ( ex is not OutOfMemoryException )
        {
            // The shared empty dictionary also drops the toolkit version, so a failed read yields
            // no facts at all.
            return None;
        }
    }

    // Split out so the formatting is a pure function of its inputs rather than of a display.
    internal static IReadOnlyDictionary<string, object> FactsFrom( uint major,
                                                                   uint minor,
                                                                   uint micro,
                                                                   int  monitors,
                                                                   int  width,
                                                                   int  height,
                                                                   int  scale )
    {
        // The toolkit version is always present; every other key is only added when the display
        // reported it.
        Dictionary<string, object> facts = new( StringComparer.Ordinal ) { [ "toolkit" ] = $"gtk:{major}.{minor}.{micro}" };

        if ( monitors > 0 )
        {
            facts[ "displays" ] = monitors;
        }

        // scale == 0 means the display reported nothing, not "a zero-scale display". Gtk4's
        // rounded integer scale is what is published here.
        if ( scale >= 1 )
        {
            if ( width > 0 && height > 0 )
            {
                // Logical geometry times the integer scale gives device pixels, e.g. 1920x1080 at
                // scale 2 publishes "3840x2160". Invariant culture keeps the format the same in
                // every locale.
                facts[ "display_px" ] =
                    string.Create( System.Globalization.CultureInfo.InvariantCulture, $"{width * scale}x{height * scale}" );
            }

            // Stored as a double even though GTK4 reports an integer scale.
            facts[ "display_scale" ] = (double)scale;
        }

        return facts;
    }
}
