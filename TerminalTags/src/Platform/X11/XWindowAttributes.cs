namespace TerminalTags.Platform.X11;

/// <summary>Managed mirror of Xlib's <c>XWindowAttributes</c> (x86_64 layout).</summary>
internal struct XWindowAttributes
{
    public int x;
    public int y;
    public int width;
    public int height;
    public int border_width;
    public int depth;
    /// <summary>
    /// visual is a pointer to a Visual, not an id.
    /// </summary>
    public nint visual;
    public nint root;
    public int @class;
    public int bit_gravity;
    public int win_gravity;
    public int backing_store;
    public nint backing_planes;
    public nint backing_pixel;
    public int save_under;
    public nint colormap;
    public int map_installed;
    public int map_state;
    public nint all_event_masks;
    public nint your_event_mask;
    public nint do_not_propagate_mask;
    public int override_redirect;
    /// <summary>
    /// screen is a Screen pointer, not a screen number, which is why it is nint. The event masks
    /// above are C longs.
    /// </summary>
    public nint screen;
}
