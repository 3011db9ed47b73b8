namespace TerminalTags.Platform.X11;

/// <summary>Managed mirror of Xlib's <c>XSetWindowAttributes</c> (x86_64 layout).</summary>
internal struct XSetWindowAttributes
{
    /// <summary>
    /// Order and widths must match Xlib exactly. C longs, pixels and XIDs are nint, and C ints stay
    /// int.
    /// </summary>
    public nint background_pixmap;
    public nint background_pixel;
    public nint border_pixmap;
    public nint border_pixel;
    public int bit_gravity;
    public int win_gravity;
    public int backing_store;
    public nint backing_planes;
    public nint backing_pixel;
    public int save_under;
    public nint event_mask;
    public nint do_not_propagate_mask;
    public int override_redirect;
    public nint colormap;
    public nint cursor;
}
