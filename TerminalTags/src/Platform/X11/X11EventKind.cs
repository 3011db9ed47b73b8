namespace TerminalTags.Platform.X11;

/// <summary>The X11 events <see cref="X11Interop.NextEvent"/> reports.</summary>
public enum X11EventKind
{
    /// <summary>
    /// Other is the first value, so a default X11EventKind reads as Other.
    /// </summary>
    Other,
    Configure,
    Destroyed,
    Unmapped,
    Mapped,
    PropertyChanged,
    Expose,
    ButtonPress,
    ButtonRelease,
    KeyPress,
    PointerMoved,
    PointerLeft,
    FocusLost,
    MappingChanged,
}
