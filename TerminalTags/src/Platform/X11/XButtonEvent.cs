/*
 * Managed layout of the X11 button event, filled from native memory; field order and field sizes
 * must match the native structure exactly.
 */
namespace TerminalTags.Platform.X11;

/// <summary>Managed mirror of the X11 <c>XButtonEvent</c> structure.</summary>
internal struct XButtonEvent
{
    public int type;
    public nint serial;
    public int send_event;
    public nint display;
    public nint window;
    public nint root;
    public nint subwindow;
    public nint time;
    public int x;
    public int y;
    public int x_root;
    public int y_root;
    public uint state;
    public uint button;
    public int same_screen;
}
