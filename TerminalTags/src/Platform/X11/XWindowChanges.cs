namespace TerminalTags.Platform.X11;

/// <summary>Managed mirror of Xlib's <c>XWindowChanges</c> (x86_64 layout).</summary>
internal struct XWindowChanges
{
    public int x;
    public int y;
    public int width;
    public int height;
    public int border_width;
    public nint sibling;
    public int stack_mode;
}
