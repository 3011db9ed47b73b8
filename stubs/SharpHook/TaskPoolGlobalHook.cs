// Stand-in for the SharpHook package, written from its callers (TerminalTags/src/Input/GlobalHotkey.cs).
using System.Runtime.InteropServices;
using SharpHook.Native;

namespace SharpHook;

/// <summary>
/// Observes the X11 keyboard on its own Display connection: a thread polls XQueryKeymap every
/// 30 ms and raises KeyPressed / KeyReleased on the edges of the keys <see cref="KeyCode"/> names.
/// Events are raised on that thread, in the order the edges were seen.
/// </summary>
public sealed class TaskPoolGlobalHook : IGlobalHook
{
    private const string LibX11 = "libX11.so.6";
    private const int PollIntervalMs = 30;

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(LibX11)] private static extern int XCloseDisplay(nint display);
    [DllImport(LibX11)] private static extern int XQueryKeymap(nint display, byte[] keys);
    [DllImport(LibX11)] private static extern byte XKeysymToKeycode(nint display, nint keysym);

    private volatile bool _disposed;

    public bool IsRunning { get; private set; }

    public event EventHandler<KeyboardHookEventArgs>? KeyPressed;
    public event EventHandler<KeyboardHookEventArgs>? KeyReleased;

    /// <summary>Throws when no X display can be opened (e.g. no DISPLAY set).</summary>
    public Task RunAsync()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var display = XOpenDisplay(0);
        if (display == 0)
            throw new InvalidOperationException("Global hook: cannot open the X display.");

        // keycode -> KeyCode, resolved once through the server's current keyboard mapping.
        var map = new KeyCode[256];
        foreach (var key in Enum.GetValues<KeyCode>())
        {
            var sym = KeySym(key);
            if (sym != 0 && XKeysymToKeycode(display, sym) is var code and not 0)
                map[code] = key;
        }

        IsRunning = true;
        return Task.Factory.StartNew(() =>
        {
            var previous = new byte[32];
            var current = new byte[32];
            try
            {
                XQueryKeymap(display, previous);
                while (!_disposed)
                {
                    Thread.Sleep(PollIntervalMs);
                    XQueryKeymap(display, current);
                    for (var code = 8; code < 256; code++)
                    {
                        var down = (current[code >> 3] & (1 << (code & 7))) != 0;
                        var was = (previous[code >> 3] & (1 << (code & 7))) != 0;
                        if (down == was || map[code] == KeyCode.VcUndefined)
                            continue;
                        var args = new KeyboardHookEventArgs(new KeyboardEventData(map[code]));
                        (down ? KeyPressed : KeyReleased)?.Invoke(this, args);
                    }
                    (previous, current) = (current, previous);
                }
            }
            finally
            {
                IsRunning = false;
                XCloseDisplay(display);
            }
        }, TaskCreationOptions.LongRunning);
    }

    public void Dispose() => _disposed = true;

    /// <summary>The unshifted X keysym of a key; 0 for none.</summary>
    private static nint KeySym(KeyCode key) => key switch
    {
        KeyCode.VcEscape => 0xFF1B,
        KeyCode.VcSpace => 0x20,
        KeyCode.VcBackQuote => 0x60,
        KeyCode.VcLeftShift => 0xFFE1,
        KeyCode.VcRightShift => 0xFFE2,
        KeyCode.VcLeftControl => 0xFFE3,
        KeyCode.VcRightControl => 0xFFE4,
        >= KeyCode.VcA and <= KeyCode.VcZ => 'a' + (key - KeyCode.VcA),
        >= KeyCode.Vc0 and <= KeyCode.Vc9 => '0' + (key - KeyCode.Vc0),
        >= KeyCode.VcF1 and <= KeyCode.VcF12 => 0xFFBE + (key - KeyCode.VcF1),
        _ => 0,
    };
}
