/*
 * Holds one X11 event; fields its kind does not use stay zero or null.
 */
namespace TerminalTags.Platform.X11;

public readonly record struct X11Event(
    X11EventKind Kind,
    nint Window,
    int X = 0,
    int Y = 0,
    int Button = 0,
    int XRoot = 0,
    int YRoot = 0,
    long KeySym = 0,
    string? KeyText = null);
