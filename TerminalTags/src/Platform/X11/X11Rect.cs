/*
 * Describes an X11 rectangle by its corner position and size.
 */
namespace TerminalTags.Platform.X11;

public readonly record struct X11Rect(int X, int Y, int Width, int Height);
