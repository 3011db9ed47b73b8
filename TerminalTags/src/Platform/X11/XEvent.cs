using System.Runtime.InteropServices;

namespace TerminalTags.Platform.X11;

/// <summary>
/// Managed mirror of Xlib's <c>XEvent</c> union (x86_64): every member starts at offset 0 and the
/// union is padded to 24 longs, so Xlib can write any event into it.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 192)]
internal struct XEvent
{
    /// <summary>
    /// Every event struct begins with the same int type at offset 0. Reading type tells which
    /// member view holds valid data.
    /// </summary>
    [FieldOffset(0)] public int type;
    [FieldOffset(0)] public XAnyEvent xany;
    [FieldOffset(0)] public XKeyEvent xkey;
    [FieldOffset(0)] public XButtonEvent xbutton;
    [FieldOffset(0)] public XConfigureEvent xconfigure;
    [FieldOffset(0)] public XPropertyEvent xproperty;
    [FieldOffset(0)] public XClientMessageEvent xclient;
}

/// <summary>
/// These structs use default sequential layout. An int followed by an nint gets 4 bytes of padding,
/// the same as C on x86_64.
/// </summary>
internal struct XAnyEvent
{
    public int type;
    /// <summary>
    /// serial is a C unsigned long, which is 8 bytes on x86_64 and so an nint here.
    /// </summary>
    public nint serial;
    public int send_event;
    public nint display;
    public nint window;
}

internal struct XKeyEvent
{
    public int type;
    public nint serial;
    public int send_event;
    public nint display;
    public nint window;
    public nint root;
    public nint subwindow;
    /// <summary>
    /// Time is an unsigned long in Xlib, hence nint and not uint.
    /// </summary>
    public nint time;
    public int x;
    public int y;
    public int x_root;
    public int y_root;
    public uint state;
    public uint keycode;
    public int same_screen;
}

internal struct XConfigureEvent
{
    public int type;
    public nint serial;
    public int send_event;
    public nint display;
    /// <summary>
    /// A configure event carries the reporting window before the configured window. Swapping them
    /// would misread both.
    /// </summary>
    public nint @event;
    public nint window;
    public int x;
    public int y;
    public int width;
    public int height;
    public int border_width;
    public nint above;
    public int override_redirect;
}

internal struct XPropertyEvent
{
    public int type;
    public nint serial;
    public int send_event;
    public nint display;
    public nint window;
    public nint atom;
    public nint time;
    public int state;
}

/// <summary><c>XClientMessageEvent</c> with its <c>data.l[5]</c> spelled out as five longs.</summary>
internal struct XClientMessageEvent
{
    public int type;
    public nint serial;
    public int send_event;
    public nint display;
    public nint window;
    public nint message_type;
    /// <summary>
    /// format is followed by 4 bytes of padding before data_l0. All five longs fit within the 192
    /// bytes, which is 24 times 8.
    /// </summary>
    public int format;
    public nint data_l0;
    public nint data_l1;
    public nint data_l2;
    public nint data_l3;
    public nint data_l4;
}
