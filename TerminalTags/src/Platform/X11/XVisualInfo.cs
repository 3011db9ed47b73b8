namespace TerminalTags.Platform.X11;

/// <summary>Managed mirror of Xlib's <c>XVisualInfo</c> (x86_64 layout).</summary>
internal struct XVisualInfo
{
    public nint visual;
    /// <summary>
    /// VisualID and the colour masks are C unsigned longs, so they are nint.
    /// </summary>
    public nint visualid;
    public int screen;
    public int depth;
    public int @class;
    public nint red_mask;
    public nint green_mask;
    public nint blue_mask;
    public int colormap_size;
    public int bits_per_rgb;
}
