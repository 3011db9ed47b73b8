namespace BravelyAccountGtk;

using System.Runtime.InteropServices;
using Gdk;

/// <summary>The display connection's unread bytes, for diagnostics' pending-input guard.</summary>
public static class GtkDisplayInputProbe
{
    /// <summary>libc ioctl(2) request for "bytes available to read" on a socket.</summary>
    private const ulong FIONREAD = 0x541BUL;

    /// <summary>An X event's exact size (xEvent, 32 bytes) — XQLength counts these, not bytes.</summary>
    internal const int XEventBytes = 32;

    /// <summary>A probe for the app's own default display; null when it is not an X11 connection.</summary>
    public static Func<int?>? ForDefaultDisplay()
    {
        try
        {
            if ( !OperatingSystem.IsLinux() )
            {
                return null;
            }

            Display? display = Display.GetDefault();

            if ( display is null )
            {
                return null;
            }

            // The raw GObject pointer is needed to ask GObject for the runtime type and to call
            // the X11-only GDK entry point.
            nint instance = display.Handle.DangerousGetHandle();

            // gdk_x11_display_get_xdisplay is only valid on an X11 display, so a Wayland or other
            // backend returns no probe before that call is made.
            if ( Marshal.PtrToStringUTF8( g_type_name_from_instance( instance ) ) != "GdkX11Display" )
            {
                return null;
            }

            nint xdisplay = gdk_x11_display_get_xdisplay( instance );

            if ( xdisplay == nint.Zero )
            {
                return null;
            }

            // The file descriptor of the X connection; FIONREAD on it counts bytes the X library
            // has not read yet.
            int fd = XConnectionNumber( xdisplay );

            if ( fd < 0 )
            {
                return null;
            }

            // Captured once, compared on every later read. The descriptor number may be reused for
            // another socket; "is a socket now" would then answer yes about a different connection.
            string? socket = LinkOf( fd );

            // The probe is only created when the descriptor resolves to a socket at this moment.
            if ( !IsSocket( socket ) )
            {
                return null;
            }

            return () =>
            {
                // Stale rather than wrong: an unverifiable socket answers unverified.
                if ( !SameSocket( socket, LinkOf( fd ) ) )
                {
                    return null;
                }

                // A failed ioctl reports "unknown" (null) rather than zero pending input.
                if ( ioctl( fd, FIONREAD, out int unread ) != 0 )
                {
                    return null;
                }

                // Bytes still on the socket plus events Xlib has already pulled into its own
                // queue, e.g. 64 unread bytes and 3 queued events give 64 + 96 = 160.
                return Unread( unread, XQLength( xdisplay ) );
            };
        }
        catch
        {
            return null;
        }
    }

    // Split out so the arithmetic is a pure function.
    internal static int Unread( int socketBytes, int queuedEvents )
        => Math.Max( 0, socketBytes ) + XEventBytes * Math.Max( 0, queuedEvents );

    internal static bool IsSocket( string? link ) => link?.StartsWith( "socket:", StringComparison.Ordinal ) == true;

    /// <summary>
    /// Equality alone is not enough: two nulls would match, so the first link must itself be a
    /// socket.
    /// </summary>
    internal static bool SameSocket( string? atStart, string? now ) => IsSocket( atStart )
                                                                     && string.Equals( atStart, now, StringComparison.Ordinal );

    private static string? LinkOf( int fd )
    {
        try
        {
            // On Linux the fd link reads as "socket:[inode]", which identifies the connection and
            // not just the descriptor number.
            return new FileInfo( $"/proc/self/fd/{fd}" ).LinkTarget;
        }
        catch
        {
            return null;
        }
    }

    [DllImport( "libgobject-2.0.so.0" )]
    private static extern nint g_type_name_from_instance( nint instance );

    [DllImport( "libgtk-4.so.1" )]
    private static extern nint gdk_x11_display_get_xdisplay( nint display );

    [DllImport( "libX11.so.6" )]
    private static extern int XConnectionNumber( nint display );

    [DllImport( "libX11.so.6" )]
    private static extern int XQLength( nint display );

    [DllImport( "libc", SetLastError = true )]
    private static extern int ioctl( int fd, ulong request, out int value );
}
