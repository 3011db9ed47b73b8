/*
 * Wraps one Xlib display connection: it opens the display, installs process-wide error handlers
 * and interns EWMH atoms, then answers questions about managed windows (titles, WM_CLASS, PIDs,
 * frame-adjusted geometry, hidden or other-desktop state, stacking occlusion) by reading
 * properties on the root and client windows. It also creates override-redirect overlay windows,
 * preferring a 32-bit ARGB visual, and blits BGRA pixels into them. It grabs the pointer and
 * keyboard for picking and turns raw XEvents into X11Event values. Most public members return
 * early when no display is open, so OpenDisplay must succeed first; CloseDisplay resets the cached
 * per-connection state so the connection can be reopened.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TerminalTags.Platform.X11;

/// <summary>
/// Instance fields cover one connection and its caches, while the error handlers, the installed
/// flag and the ConnectionLost event are static and so shared by every instance in the process.
/// </summary>
public sealed class X11Interop : IDisposable
{
    /// <summary>
    /// Raised from the Xlib I/O error handler, on whichever thread made the failing Xlib call;
    /// exceptions thrown by subscribers are swallowed there.
    /// </summary>
    public static event System.Action? ConnectionLost;
    /// <summary>
    /// Set once the I/O error handler runs and never cleared here; CloseDisplay reads it to avoid
    /// further Xlib calls on a broken connection.
    /// </summary>
    public static bool ServerConnectionLost { get; private set; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XErrorHandlerDelegate(nint display, nint errorEvent);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int XIOErrorHandlerDelegate(nint display);

    /// <summary>
    /// The delegates live in static readonly fields so the marshalled function pointers stay valid
    /// for as long as Xlib may call them; a delegate collected by the GC would leave Xlib holding a
    /// dangling callback.
    /// </summary>
    private static readonly XErrorHandlerDelegate _xErrorHandler = OnXError;
    private static readonly XIOErrorHandlerDelegate _xIOErrorHandler = OnXIOError;
    /// <summary>
    /// 0 until the first successful OpenDisplay; swapped to 1 with Interlocked so the handlers are
    /// installed once per process even with several instances or threads.
    /// </summary>
    private static int _handlersInstalled;

    private const int XErrorEventErrorCodeOffset = 32; // error_code byte offset within XErrorEvent

    [DllImport("libX11.so.6", EntryPoint = "XSetErrorHandler")]
    private static extern nint XSetErrorHandler(XErrorHandlerDelegate handler);

    [DllImport("libX11.so.6", EntryPoint = "XSetIOErrorHandler")]
    private static extern nint XSetIOErrorHandler(XIOErrorHandlerDelegate handler);

    public bool IsOpen => _display != IntPtr.Zero;
    public nint RootWindow => _rootWindow;
    public nint Display => _display;

    private const string LibX11 = "libX11.so.6";
    private const long None = 0;
    private const int Success = 0;

    private nint _display;
    private nint _rootWindow;
    private int _screen;
    private bool _disposed;
    private bool _argbResolved;
    private nint _argbVisual;
    private nint _argbColormap;
    private int _overlayDepth;
    /// <summary>
    /// Timestamp of the latest key, button, motion or property event seen by NextEvent;
    /// ActivateWindow falls back to it when no server time can be obtained, and zero means
    /// CurrentTime.
    /// </summary>
    private nint _lastEventTime = IntPtr.Zero;

    [DllImport(LibX11, CharSet = CharSet.Ansi)]
    private static extern nint XOpenDisplay(string? displayName);

    [DllImport(LibX11)]
    private static extern int XCloseDisplay(nint display);

    [DllImport(LibX11)]
    private static extern int XDefaultScreen(nint display);

    [DllImport(LibX11)]
    private static extern nint XRootWindow(nint display, int screen);

    [DllImport(LibX11, CharSet = CharSet.Ansi)]
    private static extern nint XInternAtom(nint display, string atomName, bool onlyIfExists);

    /// <summary>
    /// Predefined atom ids used as requested property types, plus the _NET_WM_DESKTOP value EWMH
    /// uses for a window shown on every desktop.
    /// </summary>
    private const long AnyPropertyType = 0;
    private const long XA_ATOM = 4;
    private const long XA_CARDINAL = 6;
    private const long XA_WINDOW = 33;
    private const long XA_STRING = 31;
    private const uint AllDesktops = 0xFFFFFFFFu;

    /// <summary>
    /// Event mask bits with the values defined by the X protocol headers; they are combined into
    /// the masks passed to XCreateWindow, XSelectInput, XGrabPointer and XSendEvent.
    /// </summary>
    private const long KeyPressMask = 1L;
    private const long ButtonPressMask = 4L;
    private const long ButtonReleaseMask = 8L;
    private const long EnterWindowMask = 16L;
    private const long LeaveWindowMask = 32L;
    private const long PointerMotionMask = 64L;
    private const long StructureNotifyMask = 131072L;
    private const long FocusChangeMask = 2097152L;
    private const long SubstructureNotifyMask = 524288L;
    private const long SubstructureRedirectMask = 1048576L;
    private const long PropertyChangeMask = 4194304L;
    private const long ExposureMask = 32768L;

    /// <summary>
    /// X event type codes compared against XEvent.type in NextEvent.
    /// </summary>
    private const int KeyPress = 2;
    private const int KeyRelease = 3;
    private const int ButtonPress = 4;
    private const int ButtonRelease = 5;
    private const int MotionNotify = 6;
    private const int EnterNotify = 7;
    private const int LeaveNotify = 8;
    private const int FocusOut = 10;
    private const int ConfigureNotify = 22;
    private const int DestroyNotify = 17;
    private const int UnmapNotify = 18;
    private const int MapNotify = 19;
    private const int PropertyNotify = 28;
    private const int Expose = 12;
    private const int ClientMessage = 33;
    private const int MappingNotify = 34;

    private const int GrabModeAsync = 1;
    private const int GrabSuccess = 0;
    private const int RevertToPointerRoot = 1;
    private const long CurrentTime = 0L;
    private const uint XC_crosshair = 34u;

    private const int InputOutput = 1;
    private const int InputOnly = 2;
    private const int CopyFromParent = 0;

    private const long CWBackPixel = 2L;
    private const long CWBorderPixel = 8L;
    private const long CWOverrideRedirect = 512L;
    private const long CWEventMask = 2048L;
    private const long CWColormap = 8192L;

    private const int Above = 0;
    private const long CWSibling = 32L;
    private const long CWStackMode = 64L;
    private const int PropModeAppend = 2;
    /// <summary>
    /// EWMH client messages are sent to the root with both substructure bits so the window manager,
    /// which selects substructure redirect on the root, receives them.
    /// </summary>
    private const long ClientMessageMask = SubstructureNotifyMask | SubstructureRedirectMask;
    private const int IsViewable = 2;

    [DllImport(LibX11)]
    private static extern int XGetWindowProperty(
        nint display, nint window, nint property, nint longOffset, nint longLength,
        bool delete, nint reqType,
        out nint actualTypeReturn, out int actualFormatReturn,
        out nint nItemsReturn, out nint bytesAfterReturn, out nint propReturn);

    [DllImport(LibX11)]
    private static extern int XFree(nint data);

    [DllImport(LibX11)]
    private static extern int XGetWindowAttributes(nint display, nint window, out XWindowAttributes attrs);

    [DllImport(LibX11)]
    private static extern int XTranslateCoordinates(
        nint display, nint srcWindow, nint destWindow, int srcX, int srcY,
        out int destXReturn, out int destYReturn, out nint childReturn);

    [DllImport(LibX11)]
    private static extern int XSendEvent(nint display, nint window, bool propagate, nint eventMask, ref XEvent send);

    [DllImport(LibX11)]
    private static extern int XConfigureWindow(nint display, nint window, uint valueMask, ref XWindowChanges changes);

    [DllImport(LibX11)]
    private static extern int XQueryTree(nint display, nint window, out nint rootReturn, out nint parentReturn, out nint childrenReturn, out int nChildrenReturn);

    [DllImport(LibX11)]
    private static extern int XWindowEvent(nint display, nint window, nint eventMask, out XEvent eventReturn);

    [DllImport(LibX11)]
    private static extern int XGrabPointer(
        nint display, nint grabWindow, int ownerEvents, uint eventMask, int pointerMode, int keyboardMode, nint confineTo, nint cursor, nint time);

    [DllImport(LibX11)]
    private static extern int XUngrabPointer(nint display, nint time);

    [DllImport(LibX11)]
    private static extern int XGrabKeyboard(nint display, nint grabWindow, int ownerEvents, int pointerMode, int keyboardMode, nint time);

    [DllImport(LibX11)]
    private static extern int XUngrabKeyboard(nint display, nint time);

    [DllImport(LibX11)]
    private static extern int XSetInputFocus(nint display, nint focus, int revertTo, nint time);

    [DllImport(LibX11)]
    private static extern int XGetInputFocus(nint display, out nint focusReturn, out int revertToReturn);

    [DllImport(LibX11)]
    private static extern int XRaiseWindow(nint display, nint window);

    [DllImport(LibX11)]
    private static extern nint XCreateFontCursor(nint display, uint shape);

    [DllImport(LibX11)]
    private static extern int XFreeCursor(nint display, nint cursor);

    [DllImport(LibX11)]
    private static extern int XLookupString(ref XEvent keyEvent, byte[] bufferReturn, int bytesBuffer, out nint keysymReturn, nint statusInOut);

    [DllImport(LibX11)]
    private static extern int XRefreshKeyboardMapping(ref XEvent eventMap);

    [DllImport(LibX11)]
    private static extern int XDisplayWidth(nint display, int screen);

    [DllImport(LibX11)]
    private static extern int XDisplayHeight(nint display, int screen);

    [DllImport(LibX11)]
    private static extern nint XCreateWindow(
        nint display, nint parent, int x, int y, int width, int height, int borderWidth,
        int depth, int @class, nint visual, nint valueMask, ref XSetWindowAttributes attributes);

    [DllImport(LibX11)]
    private static extern int XChangeProperty(
        nint display, nint window, nint property, nint type, int format, int mode,
        nint data, int nElements);

    [DllImport(LibX11)]
    private static extern int XMoveResizeWindow(nint display, nint window, int x, int y, uint width, uint height);

    [DllImport(LibX11)]
    private static extern int XMapRaised(nint display, nint window);

    [DllImport(LibX11)]
    private static extern int XMapWindow(nint display, nint window);

    [DllImport(LibX11)]
    private static extern int XUnmapWindow(nint display, nint window);

    [DllImport(LibX11)]
    private static extern int XDestroyWindow(nint display, nint window);

    [DllImport(LibX11)]
    private static extern int XSelectInput(nint display, nint window, nint eventMask);

    [DllImport(LibX11)]
    private static extern int XNextEvent(nint display, out XEvent eventReturn);

    [DllImport(LibX11)]
    private static extern int XPending(nint display);

    [DllImport(LibX11)]
    private static extern int XFlush(nint display);

    [DllImport(LibX11)]
    private static extern int XDefaultDepth(nint display, int screen);

    [DllImport(LibX11)]
    private static extern nint XDefaultVisual(nint display, int screen);

    [DllImport(LibX11)]
    private static extern nint XCreateGC(nint display, nint drawable, nint valueMask, nint values);

    [DllImport(LibX11)]
    private static extern int XFreeGC(nint display, nint gc);

    [DllImport(LibX11)]
    private static extern nint XCreateImage(
        nint display, nint visual, uint depth, int format, int offset, nint data,
        uint width, uint height, int bitmapPad, int bytesPerLine);

    [DllImport(LibX11)]
    private static extern int XPutImage(
        nint display, nint drawable, nint gc, nint image,
        int srcX, int srcY, int destX, int destY, uint width, uint height);

    [DllImport(LibX11)]
    private static extern int XDestroyImage(nint image);

    [DllImport(LibX11)]
    private static extern nint XCreateColormap(nint display, nint window, nint visual, int alloc);

    [DllImport(LibX11)]
    private static extern int XFreeColormap(nint display, nint colormap);

    [DllImport(LibX11)]
    private static extern int XMatchVisualInfo(nint display, int screen, int depth, int @class, out XVisualInfo vinfoReturn);

    // Intern atoms we care about. _NET_CLIENT_LIST_STACKING is an EWMH
    // convention present on every major desktop (Marco, Mutter, Openbox).
    private long _atomNetClientList;
    private long _atomNetClientListStacking;
    private long _atomNetWmName;
    private long _atomWmName;
    private long _atomNetWmPid;
    private long _atomNetActiveWindow;
    private long _atomNetFrameExtents;
    private long _atomNetWorkArea;
    private long _atomNetCurrentDesktop;
    private long _atomNetWmState;
    private long _atomNetWmStateHidden;
    private long _atomNetWmDesktop;
    /// <summary>
    /// Cached work-area top and its expiry in Environment.TickCount64 milliseconds; an expiry of 0
    /// means nothing is cached yet.
    /// </summary>
    private int _workAreaTop;
    private long _workAreaTopExpires;
    /// <summary>
    /// -1 means the current desktop is unknown, in which case IsWmHidden treats no window as being
    /// on another desktop.
    /// </summary>
    private long _currentDesktopValue = -1;
    private long _currentDesktopExpires;
    /// <summary>
    /// Managed windows from bottom to top with their frame-adjusted rectangles, rebuilt at most
    /// every 40 ms by RefreshStackSnapshot.
    /// </summary>
    private readonly List<(nint Window, X11Rect Rect)> _stackSnapshot = new();
    private long _stackSnapshotExpires;
    private long _atomUtf8String;
    private long _atomTimestampProp;
    /// <summary>
    /// Hidden 1x1 InputOnly window created lazily by EnsureTimestampWindow and used only to obtain
    /// server timestamps.
    /// </summary>
    private nint _timestampWindow = IntPtr.Zero;

    /// <summary>
    /// Returns true at once if a display is already open. A missing libX11 becomes a false result
    /// instead of an exception, and on success the error handlers are installed before any window
    /// or property request, so later protocol errors never reach Xlib's default handler, which
    /// prints the error and exits.
    /// </summary>
    public bool OpenDisplay(string? displayName = null)
    {
        if (_display != IntPtr.Zero)
        {
            return true;
        }

        try { _display = XOpenDisplay(displayName); }
        catch (DllNotFoundException) { _display = IntPtr.Zero; }

        if (_display == IntPtr.Zero)
        {
            return false;
        }

        InstallErrorHandlers();

        // The screen and root window stay fixed for the lifetime of the connection and are reused
        // by every query and window creation.
        _screen = XDefaultScreen(_display);
        _rootWindow = XRootWindow(_display, _screen);

        InternAtoms();
        return true;
    }

    /// <summary>
    /// Runs at most once per process; later openings, including a reopen after CloseDisplay, keep
    /// the handlers installed by the first call.
    /// </summary>
    private static void InstallErrorHandlers()
    {
        if (Interlocked.Exchange(ref _handlersInstalled, 1) != 0)
            return;

        XSetErrorHandler(_xErrorHandler);
        XSetIOErrorHandler(_xIOErrorHandler);
    }

    /// <summary>
    /// Absorbs X protocol errors, such as requests against a window that has vanished, by returning
    /// 0, so callers only see failed status codes or zeroed results. Any exception is caught
    /// because it must not escape into the native caller.
    /// </summary>
    private static int OnXError(nint display, nint errorEvent)
    {
        try
        {
            if (errorEvent != IntPtr.Zero)
                _ = Marshal.ReadByte(errorEvent, XErrorEventErrorCodeOffset);
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Records the loss before notifying subscribers, so a handler that checks ServerConnectionLost
    /// already sees true; subscriber exceptions are swallowed so they cannot unwind through Xlib.
    /// </summary>
    private static int OnXIOError(nint display)
    {
        ServerConnectionLost = true;
        try
        {
            ConnectionLost?.Invoke();
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Atoms are interned on every successful OpenDisplay. Because onlyIfExists is false, the
    /// server creates names it does not know yet, including the private property name GetServerTime
    /// appends to.
    /// </summary>
    private void InternAtoms()
    {
        _atomNetClientList = Intern("_NET_CLIENT_LIST");
        _atomNetClientListStacking = Intern("_NET_CLIENT_LIST_STACKING");
        _atomNetWmName = Intern("_NET_WM_NAME");
        _atomWmName = Intern("WM_NAME");
        _atomNetWmPid = Intern("_NET_WM_PID");
        _atomNetActiveWindow = Intern("_NET_ACTIVE_WINDOW");
        _atomNetFrameExtents = Intern("_NET_FRAME_EXTENTS");
        _atomNetWorkArea = Intern("_NET_WORKAREA");
        _atomNetCurrentDesktop = Intern("_NET_CURRENT_DESKTOP");
        _atomNetWmState = Intern("_NET_WM_STATE");
        _atomNetWmStateHidden = Intern("_NET_WM_STATE_HIDDEN");
        _atomNetWmDesktop = Intern("_NET_WM_DESKTOP");
        _atomUtf8String = Intern("UTF8_STRING");
        _atomTimestampProp = Intern("_TERMINALTAGS_GET_TIME");
    }

    private long Intern(string name)
    {
        return XInternAtom(_display, name, false);
    }

    /// <summary>
    /// Prefers _NET_CLIENT_LIST and falls back to the stacking list only when the first is empty or
    /// unreadable. Each handle costs several property round trips (title, WM_CLASS, PID), so the
    /// cost grows with the number of managed windows; a closed display yields an empty list.
    /// </summary>
    public IReadOnlyList<X11WindowInfo> EnumerateWindows()
    {
        var list = new List<X11WindowInfo>();
        if (_display == IntPtr.Zero)
        {
            return list;
        }

        var handles = ReadWindowList(_atomNetClientList);
        if (handles.Count == 0)
        {
            handles = ReadWindowList(_atomNetClientListStacking);
        }

        foreach (var h in handles)
        {
            var title = ReadWindowTitle(h);
            var (cls, inst) = ReadWmClass(h);
            var pid = ReadCardinal(h, _atomNetWmPid);
            list.Add(new X11WindowInfo(h, title, cls, inst, pid));
        }

        return list;
    }

    /// <summary>
    /// Reads a window-list property from the root. Format-32 data arrives as an array of C longs,
    /// so item i is read pointer-sized at i * IntPtr.Size, and zero entries are skipped. Any
    /// failure yields an empty list, which callers use to choose a fallback list.
    /// </summary>
    private List<nint> ReadWindowList(long property)
    {
        var result = new List<nint>();
        if (property == 0)
        {
            return result;
        }

        var data = ReadFullProperty(_rootWindow, property, (nint)XA_WINDOW, out var actualType, out var actualFormat, out var nItems);
        if (data == IntPtr.Zero)
        {
            return result;
        }

        try
        {
            // An actual type of None means the property is absent, and any format other than 32
            // cannot hold window ids.
            if (actualType == None || actualFormat != 32)
            {
                return result;
            }

            for (long i = 0; i < nItems; i++)
            {
                var val = Marshal.ReadIntPtr(IntPtr.Add(data, (int)(i * IntPtr.Size))).ToInt64();
                if (val != 0)
                {
                    result.Add((nint)val);
                }
            }
        }
        finally
        {
            // ReadFullProperty hands ownership of the buffer to the caller, so it is freed here on
            // every path, including the early return.
            XFree(data);
        }

        return result;
    }

    /// <summary>
    /// Prefers the UTF-8 _NET_WM_NAME and falls back to the Latin-1 WM_NAME; returns an empty
    /// string when neither can be read.
    /// </summary>
    public string ReadWindowTitle(nint window)
    {
        var title = ReadTextProperty(window, _atomNetWmName, _atomUtf8String, latin1: false);
        if (!string.IsNullOrEmpty(title))
        {
            return title;
        }
        return ReadTextProperty(window, _atomWmName, XA_STRING, latin1: true);
    }

    /// <summary>
    /// Decodes an 8-bit property as text. For format 8, nItems counts bytes, so it is the exact
    /// byte length; a wrong format, zero items or an unreadable property all give an empty string.
    /// </summary>
    private string ReadTextProperty(nint window, long property, long expectedType, bool latin1)
    {
        if (property == 0)
        {
            return string.Empty;
        }

        var data = ReadFullProperty(window, property, (nint)expectedType, out _, out var actualFormat, out var nItems);
        if (data == IntPtr.Zero)
        {
            return string.Empty;
        }

        try
        {
            if (actualFormat != 8 || nItems == 0)
            {
                return string.Empty;
            }

            var n = (int)nItems;
            var bytes = new byte[n];
            Marshal.Copy(data, bytes, 0, n);

            return latin1
                ? Encoding.Latin1.GetString(bytes)
                : Encoding.UTF8.GetString(bytes);
        }
        finally
        {
            XFree(data);
        }
    }

    /// <summary>
    /// Reads a whole property in two requests. The first asks for zero length, which returns no
    /// data but reports the full size in bytes in bytesAfter; the second asks for that many 32-bit
    /// units. Example: 10 bytes gives (10 + 3) / 4 + 1 = 4 units, rounded up with one extra unit.
    /// On success the caller owns the returned buffer and must XFree it; on any failure IntPtr.Zero
    /// is returned with nothing left to free.
    /// </summary>
    private nint ReadFullProperty(
        nint window, long property, nint reqType,
        out nint actualType, out int actualFormat, out long nItems)
    {
        actualType = IntPtr.Zero;
        actualFormat = 0;
        nItems = 0;
        if (_display == IntPtr.Zero || property == 0)
        {
            return IntPtr.Zero;
        }

        nint prop;
        var status = XGetWindowProperty(
            _display, window, (nint)property,
            IntPtr.Zero, IntPtr.Zero, false, reqType,
            out actualType, out actualFormat, out _, out var bytesAfter, out prop);
        if (status != Success)
        {
            return IntPtr.Zero;
        }

        // Even a zero-length read can return an allocated buffer, so it is released before the
        // real read.
        if (prop != IntPtr.Zero)
        {
            XFree(prop);
        }

        long totalBytes = bytesAfter;
        // A zero size or format means the property is absent or empty, so there is nothing to
        // fetch.
        if (totalBytes == 0 || actualFormat == 0)
        {
            return IntPtr.Zero;
        }

        var totalLength = (totalBytes + 3) / 4 + 1;
        status = XGetWindowProperty(
            _display, window, (nint)property,
            IntPtr.Zero, (nint)totalLength, false, reqType,
            out actualType, out actualFormat, out var gotItems, out _, out prop);
        if (status != Success)
        {
            return IntPtr.Zero;
        }

        // The property can be deleted or emptied between the two requests, so the second reply is
        // checked again and any buffer freed.
        if (prop == IntPtr.Zero || actualFormat == 0 || (long)gotItems == 0)
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
            return IntPtr.Zero;
        }

        nItems = gotItems;
        return prop;
    }

    /// <summary>
    /// WM_CLASS holds two null-terminated strings, instance first and then class; the tuple returns
    /// them class first. Example: the 12 bytes "xterm\0XTerm\0" give instance "xterm" up to the
    /// null at index 5, and the class starts at index 6 and ends at the null at 11, so its length
    /// is 5 ("XTerm"). Up to 256 32-bit units are requested, and the display is not checked here.
    /// </summary>
    public (string WmClassClass, string WmClassInstance) ReadWmClass(nint window)
    {
        var res = XGetWindowProperty(
            _display, window, 67,
            IntPtr.Zero, 256, false, (nint)XA_STRING,
            out _, out var actualFormat, out var nItems, out _, out var prop);
        if (res != Success)
        {
            return (string.Empty, string.Empty);
        }

        try
        {
            if (prop == IntPtr.Zero || actualFormat != 8 || (long)nItems == 0)
            {
                return (string.Empty, string.Empty);
            }

            var n = (int)(long)nItems;
            var bytes = new byte[n];
            Marshal.Copy(prop, bytes, 0, n);
            var firstEnd = Array.IndexOf(bytes, (byte)0);
            // With no null at all, the whole buffer becomes the instance and the class stays
            // empty.
            var instance = firstEnd < 0
                ? Encoding.UTF8.GetString(bytes)
                : Encoding.UTF8.GetString(bytes, 0, firstEnd);
            var cls = string.Empty;
            // A class exists only if at least one byte follows the first null; if the second null
            // is missing, the class runs to the end of the buffer.
            if (firstEnd >= 0 && firstEnd + 1 < n)
            {
                var start = firstEnd + 1;
                var secondEnd = Array.IndexOf(bytes, (byte)0, start);
                var length = (secondEnd < 0 ? n : secondEnd) - start;
                if (length > 0)
                {
                    cls = Encoding.UTF8.GetString(bytes, start, length);
                }
            }
            return (cls, instance);
        }
        finally
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
        }
    }

    /// <summary>
    /// Reads the first CARDINAL of a property, fetched as a pointer-sized C long and truncated to
    /// int. Every failure, including a missing property, returns 0, so a stored 0 cannot be told
    /// apart from absence.
    /// </summary>
    public int ReadCardinal(nint window, long property)
    {
        if (property == 0)
        {
            return 0;
        }

        var res = XGetWindowProperty(
            _display, window, (nint)property,
            IntPtr.Zero, 1, false, (nint)XA_CARDINAL,
            out _, out var actualFormat, out var n, out _, out var prop);
        if (res != Success)
        {
            return 0;
        }

        try
        {
            if (prop == IntPtr.Zero || actualFormat != 32 || (long)n == 0)
            {
                return 0;
            }

            nint v = Marshal.ReadIntPtr(prop);
            return (int)v.ToInt64();
        }
        finally
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
        }
    }

    /// <summary>
    /// Produces a client's on-screen rectangle in root coordinates, including its window-manager
    /// frame; the window must be viewable, not hidden and not on another desktop.
    /// XTranslateCoordinates gives the client origin on the root, and _NET_FRAME_EXTENTS then
    /// widens it. Example: a client at (100, 50), 800x600, with extents left 2, right 2, top 30,
    /// bottom 2 gives (98, 20, 804, 632).
    /// </summary>
    public bool GetGeometry(nint window, out X11Rect rect)
    {
        rect = default;
        if (_display == IntPtr.Zero)
        {
            return false;
        }

        var status = XGetWindowAttributes(_display, window, out var attrs);
        if (status == 0)
        {
            return false;
        }

        // Unmapped windows, and mapped windows with an unmapped ancestor, report no geometry.
        if (attrs.map_state != IsViewable)
        {
            return false;
        }

        // Some X11 WMs keep a hidden minimized window viewable. _NET_WM_STATE_HIDDEN
        // is cleared when a minimized window is raised back, and a window on another
        // desktop is skipped via _NET_WM_DESKTOP.
        if (IsWmHidden(window))
        {
            return false;
        }

        var translateStatus = XTranslateCoordinates(_display, window, _rootWindow, 0, 0, out var x, out var y, out _);
        if (translateStatus == 0)
        {
            return false;
        }

        var itemX = x;
        var itemY = y;
        var itemWidth = attrs.width;
        var itemHeight = attrs.height;

        if (TryReadFrameExtents(window, out var left, out var right, out var top, out var bottom))
        {
            itemX -= left;
            itemY -= top;
            itemWidth += left + right;
            itemHeight += top + bottom;
        }

        rect = new X11Rect(itemX, itemY, itemWidth, itemHeight);
        return true;
    }

    /// <summary>
    /// Reads the four CARDINALs left, right, top, bottom. Fewer than four items or a wrong format
    /// leaves all extents at 0 and returns false, so GetGeometry keeps the bare client rectangle.
    /// </summary>
    private bool TryReadFrameExtents(nint window, out int left, out int right, out int top, out int bottom)
    {
        left = right = top = bottom = 0;
        if (_atomNetFrameExtents == 0)
        {
            return false;
        }

        var res = XGetWindowProperty(
            _display, window, (nint)_atomNetFrameExtents,
            IntPtr.Zero, 4, false, (nint)XA_CARDINAL,
            out _, out var actualFormat, out var nItems, out _, out var prop);
        if (res != Success)
        {
            return false;
        }

        try
        {
            if (prop == IntPtr.Zero || actualFormat != 32 || nItems < 4)
            {
                return false;
            }

            left = (int)Marshal.ReadIntPtr(prop, 0 * IntPtr.Size).ToInt64();
            right = (int)Marshal.ReadIntPtr(prop, 1 * IntPtr.Size).ToInt64();
            top = (int)Marshal.ReadIntPtr(prop, 2 * IntPtr.Size).ToInt64();
            bottom = (int)Marshal.ReadIntPtr(prop, 3 * IntPtr.Size).ToInt64();
            return true;
        }
        finally
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
        }
    }

    /// <summary>
    /// A window counts as hidden when _NET_WM_STATE contains _NET_WM_STATE_HIDDEN, or when its
    /// _NET_WM_DESKTOP names a desktop other than the current one. A window without
    /// _NET_WM_DESKTOP, one on all desktops, or any window while the current desktop is unknown
    /// (-1) is treated as visible.
    /// </summary>
    private bool IsWmHidden(nint window)
    {
        if (HasNetWmStateHidden(window))
        {
            return true;
        }

        if (!TryReadCardinal32(window, _atomNetWmDesktop, out var desktop) || desktop == AllDesktops)
        {
            return false;
        }

        var currentDesktop = GetCurrentDesktop();
        return currentDesktop >= 0 && desktop != (uint)currentDesktop;
    }

    /// <summary>
    /// Scans up to 32 atoms of _NET_WM_STATE, each stored pointer-sized, for the hidden atom; any
    /// read failure means not hidden.
    /// </summary>
    private bool HasNetWmStateHidden(nint window)
    {
        if (_atomNetWmState == 0 || _atomNetWmStateHidden == 0)
        {
            return false;
        }

        var res = XGetWindowProperty(
            _display, window, (nint)_atomNetWmState,
            IntPtr.Zero, 32, false, (nint)XA_ATOM,
            out _, out var actualFormat, out var nItems, out _, out var prop);
        if (res != Success)
        {
            return false;
        }

        try
        {
            if (prop == IntPtr.Zero || actualFormat != 32)
            {
                return false;
            }

            long n = nItems;
            for (long i = 0; i < n; i++)
            {
                var val = Marshal.ReadIntPtr(prop, (int)(i * IntPtr.Size));
                if (val.ToInt64() == _atomNetWmStateHidden)
                {
                    return true;
                }
            }
        }
        finally
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
        }

        return false;
    }

    /// <summary>
    /// Strict single-CARDINAL read that succeeds only when the property holds exactly one 32-bit
    /// item with nothing left over. The value is returned unsigned so 0xFFFFFFFF (all desktops)
    /// survives intact.
    /// </summary>
    private bool TryReadCardinal32(nint window, long property, out uint value)
    {
        value = 0;
        if (_display == IntPtr.Zero || property == 0)
        {
            return false;
        }

        var res = XGetWindowProperty(
            _display, window, (nint)property,
            IntPtr.Zero, 1, false, (nint)XA_CARDINAL,
            out _, out var actualFormat, out var nItems, out var bytesAfter, out var prop);
        if (res != Success)
        {
            return false;
        }

        try
        {
            if (prop == IntPtr.Zero || actualFormat != 32 || nItems != 1 || (long)bytesAfter != 0)
            {
                return false;
            }

            nint v = Marshal.ReadIntPtr(prop);
            value = (uint)v.ToInt64();
            return true;
        }
        finally
        {
            if (prop != IntPtr.Zero)
            {
                XFree(prop);
            }
        }
    }

    /// <summary>
    /// Caches the root's _NET_CURRENT_DESKTOP for 40 ms, because GetGeometry, and so every snapshot
    /// refresh, asks once per window. The expiry is moved forward before the read, so a failed read
    /// is also cached as -1 for that interval.
    /// </summary>
    private long GetCurrentDesktop()
    {
        var now = Environment.TickCount64;
        if (_currentDesktopExpires != 0 && now < _currentDesktopExpires)
        {
            return _currentDesktopValue;
        }
        _currentDesktopExpires = now + 40;

        _currentDesktopValue = TryReadCardinal32(_rootWindow, _atomNetCurrentDesktop, out var desktop)
            ? desktop
            : -1;
        return _currentDesktopValue;
    }

    /// <summary>
    /// Returns the top edge of the current desktop's work area, cached for 2000 ms. The expiry and
    /// a 0 value are set before reading, so a failure is also cached as 0 for that time.
    /// </summary>
    public int GetWorkAreaTop()
    {
        if (_display == IntPtr.Zero)
        {
            return 0;
        }

        var now = Environment.TickCount64;
        if (_workAreaTopExpires != 0 && now < _workAreaTopExpires)
        {
            return _workAreaTop;
        }

        _workAreaTopExpires = now + 2000;
        _workAreaTop = 0;

        if (_atomNetWorkArea == 0)
        {
            return 0;
        }

        var data = ReadFullProperty(_rootWindow, _atomNetWorkArea, (nint)XA_CARDINAL, out var actualType, out var actualFormat, out var nItems);
        if (data == IntPtr.Zero)
        {
            return 0;
        }

        try
        {
            if (actualFormat != 32 || nItems < 4)
            {
                return 0;
            }

            // _NET_WORKAREA holds x, y, width and height per desktop, so desktop d starts at item
            // 4d and its top is item 4d + 1. Example: desktop 1 with 8 items reads item 5, while
            // desktop 2 with only 8 items would need items 8-11 and so falls back to desktop 0,
            // reading item 1.
            var currentDesktop = Math.Max(0, ReadCardinal(_rootWindow, _atomNetCurrentDesktop));
            var offset = currentDesktop * 4L;
            if (offset + 4 > nItems)
            {
                offset = 0;
            }

            _workAreaTop = (int)Marshal.ReadIntPtr(data, (int)((offset + 1) * IntPtr.Size)).ToInt64();
            return _workAreaTop;
        }
        finally
        {
            XFree(data);
        }
    }

    /// <summary>
    /// Triggers the one-time ARGB lookup; true only when both a 32-bit TrueColor visual and a
    /// colormap for it were obtained.
    /// </summary>
    public bool SupportsAlpha
    {
        get
        {
            if (_display == IntPtr.Zero)
            {
                return false;
            }

            ResolveArgbVisual();
            return _argbVisual != IntPtr.Zero && _argbColormap != IntPtr.Zero;
        }
    }

    /// <summary>
    /// A window counts as alive only while it is viewable, so an existing but unmapped window also
    /// reports false.
    /// </summary>
    public bool IsWindowAlive(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return false;
        }

        var status = XGetWindowAttributes(_display, window, out var attrs);
        return status != 0 && attrs.map_state == IsViewable;
    }

    /// <summary>
    /// When _NET_ACTIVE_WINDOW is available, sends the EWMH activation client message to the root
    /// and lets the window manager focus and raise the target; otherwise it maps and raises the
    /// window itself. Both paths flush so the request leaves the client buffer before the method
    /// returns.
    /// </summary>
    public void ActivateWindow(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        if (_atomNetActiveWindow != 0)
        {
            // Prefer EWMH activation: ask the WM to make the window active and
            // raise it, with a real timestamp so focus-stealing prevention is
            // satisfied.
            var xev = new XClientMessageEvent
            {
                type = ClientMessage,
                serial = IntPtr.Zero,
                send_event = 1,
                display = _display,
                window = window,
                message_type = (nint)_atomNetActiveWindow,
                format = 32,
            };

            // Use server time (via a zero-length append to a window property) rather than the last seen event timestamp.
            var t = GetServerTime();
            // GetServerTime returns zero when its helper window cannot be created; the last seen
            // event time is used instead, and it can itself be zero (CurrentTime).
            if (t == IntPtr.Zero)
            {
                t = _lastEventTime;
            }

            xev.data_l0 = 2;                 // source indication: pager/direct user action
            xev.data_l1 = t;                 // timestamp
            xev.data_l2 = IntPtr.Zero;       // requestor's currently active window; unknown, use None
            xev.data_l3 = IntPtr.Zero;
            xev.data_l4 = IntPtr.Zero;

            var ev = new XEvent { xclient = xev };
            XSendEvent(_display, _rootWindow, false, (nint)ClientMessageMask, ref ev);
            XFlush(_display);
            return;
        }

        XMapRaised(_display, window);
        XFlush(_display);
    }

    /// <summary>
    /// Creates, but does not map, a borderless override-redirect window directly under the root, so
    /// the window manager neither decorates nor positions it. With an ARGB visual it is a depth-32
    /// window whose zero background is fully transparent, and backgroundPixel is ignored; otherwise
    /// it takes the parent's depth and visual and fills with backgroundPixel. Sizes are clamped to
    /// at least 1, since X rejects zero dimensions, and IntPtr.Zero is returned when the display is
    /// closed or creation fails.
    /// </summary>
    public nint CreateOverrideRedirectWindow(int x, int y, int width, int height, uint backgroundPixel = 0, bool trackPointer = false)
    {
        if (_display == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        ResolveArgbVisual();

        // Expose, structure, key, button and focus events are always selected; motion and
        // enter/leave only when trackPointer is set, so NextEvent produces PointerMoved and
        // PointerLeft only for such windows.
        long eventMask = ExposureMask | StructureNotifyMask | KeyPressMask | ButtonPressMask | FocusChangeMask;
        if (trackPointer)
        {
            eventMask |= PointerMotionMask | EnterWindowMask | LeaveWindowMask;
        }

        nint window;
        if (_argbVisual != IntPtr.Zero && _argbColormap != IntPtr.Zero)
        {
            var attrs = new XSetWindowAttributes
            {
                override_redirect = 1,
                background_pixel = IntPtr.Zero,
                border_pixel = IntPtr.Zero,
                colormap = _argbColormap,
                event_mask = (nint)eventMask,
            };
            // A visual that differs from the parent's requires an explicit colormap and border
            // pixel, so both are supplied; the colormap comes from ResolveArgbVisual.
            const long ArgbAttrMask = CWOverrideRedirect | CWBackPixel | CWBorderPixel | CWColormap | CWEventMask;
            window = XCreateWindow(
                _display, _rootWindow, x, y,
                Math.Max(1, width), Math.Max(1, height), 0,
                32, InputOutput, _argbVisual,
                (nint)ArgbAttrMask, ref attrs);
        }
        else
        {
            var attrs = new XSetWindowAttributes
            {
                override_redirect = 1,
                background_pixel = (nint)backgroundPixel,
                border_pixel = IntPtr.Zero,
                event_mask = (nint)eventMask,
            };
            const long AttrMask = CWOverrideRedirect | CWBackPixel | CWBorderPixel | CWEventMask;
            window = XCreateWindow(
                _display, _rootWindow, x, y,
                Math.Max(1, width), Math.Max(1, height), 0,
                CopyFromParent, InputOutput, IntPtr.Zero,
                (nint)AttrMask, ref attrs);
        }

        if (window == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        return window;
    }

    /// <summary>
    /// Runs once per connection. It records the default depth and, if a 32-bit TrueColor visual
    /// exists and a colormap for it can be created, switches overlays to that visual at depth 32.
    /// The flag is set first so a failed lookup is not retried; CloseDisplay clears it.
    /// </summary>
    private void ResolveArgbVisual()
    {
        if (_argbResolved)
        {
            return;
        }
        _argbResolved = true;
        _overlayDepth = XDefaultDepth(_display, _screen);

        const int TrueColor = 4;
        const int AllocNone = 0;
        if (XMatchVisualInfo(_display, _screen, 32, TrueColor, out var match) != 0 && match.visual != IntPtr.Zero)
        {
            var colormap = XCreateColormap(_display, _rootWindow, match.visual, AllocNone);
            if (colormap != IntPtr.Zero)
            {
                _argbVisual = match.visual;
                _argbColormap = colormap;
                _overlayDepth = 32;
            }
        }
    }

    /// <summary>
    /// Sizes are clamped to at least 1. The request is not flushed, so it goes out with the next
    /// flush or blocking call.
    /// </summary>
    public void MoveResizeWindow(nint window, int x, int y, int width, int height)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        XMoveResizeWindow(
            _display, window, x, y,
            (uint)Math.Max(1, width), (uint)Math.Max(1, height));
    }

    /// <summary>
    /// Maps and raises in a single request and flushes so the window appears immediately.
    /// </summary>
    public void ShowWindow(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        XMapRaised(_display, window);
        XFlush(_display);
    }

    /// <summary>
    /// Maps without raising and without flushing, unlike ShowWindow.
    /// </summary>
    public void MapWindow(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        XMapWindow(_display, window);
    }

    /// <summary>
    /// The raise is queued without a flush.
    /// </summary>
    public void RaiseWindow(nint window)
    {
        if (_display == IntPtr.Zero || window == IntPtr.Zero)
            return;

        XRaiseWindow(_display, window);
    }

    /// <summary>
    /// Unmapping keeps the window for later ShowWindow calls; only DestroyWindow releases it.
    /// </summary>
    public void HideWindow(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        XUnmapWindow(_display, window);
        XFlush(_display);
    }

    /// <summary>
    /// Destruction is flushed at once so the window disappears without waiting for another request.
    /// </summary>
    public void DestroyWindow(nint window)
    {
        if (_display == IntPtr.Zero || window == IntPtr.Zero)
        {
            return;
        }

        XDestroyWindow(_display, window);
        XFlush(_display);
    }

    /// <summary>
    /// Restacks the overlay directly above the target's top-level ancestor. XConfigureWindow with a
    /// sibling requires both windows to share a parent, and the overlay is a child of the root, so
    /// the ancestor whose parent is the root is used instead of the client window itself.
    /// </summary>
    public void StackOverlayAboveTarget(nint overlay, nint target)
    {
        if (_display == IntPtr.Zero || overlay == IntPtr.Zero || target == IntPtr.Zero)
            return;

        // Walk the ancestor chain up to the first window directly under the root - the managed client / frame top.
        var topLevel = GetTopLevelFrame(target);
        if (topLevel == IntPtr.Zero || topLevel == overlay)
            return;

        var changes = new XWindowChanges
        {
            sibling = topLevel,
            stack_mode = Above,
        };

        XConfigureWindow(_display, overlay, (uint)(CWSibling | CWStackMode), ref changes);
    }

    /// <summary>
    /// Climbs parents with XQueryTree until the parent is the root and returns that ancestor.
    /// Returns zero if a query fails, if the start is the root itself, or if no child of the root
    /// is reached within 32 levels. The child array each query allocates is freed at once because
    /// only root and parent are used.
    /// </summary>
    private nint GetTopLevelFrame(nint window)
    {
        var current = window;
        const int MaxDepth = 32;

        for (var i = 0; i < MaxDepth; i++)
        {
            var status = XQueryTree(_display, current, out var root, out var parent, out var children, out _);
            if (status == 0)
                return IntPtr.Zero;

            if (children != IntPtr.Zero)
                XFree(children);

            if (root == IntPtr.Zero || parent == IntPtr.Zero)
                return IntPtr.Zero;

            if (parent == root)
                return current != root ? current : IntPtr.Zero;

            current = parent;
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Checks whether any managed window stacked above the target overlaps badgeRect.
    /// _NET_CLIENT_LIST_STACKING runs bottom to top, so every entry after the target's index is
    /// higher. A target missing from the snapshot (hidden, unviewable or unmanaged) yields false.
    /// </summary>
    public bool IsOccludedByHigherWindow(nint target, X11Rect badgeRect)
    {
        if (_display == IntPtr.Zero || target == IntPtr.Zero)
            return false;

        RefreshStackSnapshot();

        var targetIndex = -1;
        for (var i = 0; i < _stackSnapshot.Count; i++)
        {
            if (_stackSnapshot[i].Window == target)
            {
                targetIndex = i;
                break;
            }
        }

        if (targetIndex < 0)
            return false;

        for (var i = targetIndex + 1; i < _stackSnapshot.Count; i++)
        {
            if (_stackSnapshot[i].Window == target)
                continue;

            if (RectsIntersect(_stackSnapshot[i].Rect, badgeRect))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the snapshot at most every 40 ms. Only windows for which GetGeometry succeeds are
    /// kept, so minimized, unmapped and other-desktop windows never count as occluders.
    /// </summary>
    private void RefreshStackSnapshot()
    {
        var now = Environment.TickCount64;
        if (_stackSnapshotExpires != 0 && now < _stackSnapshotExpires)
            return;

        _stackSnapshotExpires = now + 40;
        _stackSnapshot.Clear();

        var handles = ReadWindowList(_atomNetClientListStacking);
        foreach (var window in handles)
        {
            if (GetGeometry(window, out var rect))
                _stackSnapshot.Add((window, rect));
        }
    }

    /// <summary>
    /// Half-open overlap test computed in long so x + width cannot overflow int. Rectangles that
    /// only touch do not intersect: a = (0, 0, 10, 10) and b = (10, 0, 5, 5) fail because 10 &lt;
    /// 10 is false.
    /// </summary>
    private static bool RectsIntersect(X11Rect a, X11Rect b)
    {
        return a.X < (long)b.X + b.Width
            && b.X < (long)a.X + a.Width
            && a.Y < (long)b.Y + b.Height
            && b.Y < (long)a.Y + a.Height;
    }

    /// <summary>
    /// Gets a current server timestamp. Appending zero bytes to a property on the helper window
    /// changes nothing but still makes the server send PropertyNotify with its time. XWindowEvent
    /// blocks until that event arrives and removes only events matching this window and mask,
    /// leaving the rest queued for NextEvent.
    /// </summary>
    public nint GetServerTime()
    {
        if (_display == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        EnsureTimestampWindow();
        if (_timestampWindow == IntPtr.Zero)
        {
            return IntPtr.Zero;
        }

        XChangeProperty(_display, _timestampWindow, (nint)_atomTimestampProp, (nint)XA_STRING, 8, PropModeAppend, IntPtr.Zero, 0);
        XWindowEvent(_display, _timestampWindow, (nint)PropertyChangeMask, out var evt);
        return evt.xproperty.time;
    }

    /// <summary>
    /// Creates the 1x1 InputOnly helper once, selecting PropertyChangeMask so GetServerTime
    /// receives the notification; it is never mapped. XGetWindowAttributes forces a round trip,
    /// confirming the window exists before it is cached.
    /// </summary>
    private void EnsureTimestampWindow()
    {
        if (_timestampWindow != IntPtr.Zero || _display == IntPtr.Zero)
        {
            return;
        }

        var attrs = new XSetWindowAttributes { event_mask = (nint)PropertyChangeMask };
        var window = XCreateWindow(
            _display, _rootWindow, 0, 0, 1, 1, 0,
            CopyFromParent, InputOnly, IntPtr.Zero,
            (nint)CWEventMask, ref attrs);
        if (window != IntPtr.Zero)
        {
            var status = XGetWindowAttributes(_display, window, out _);
            if (status != 0)
            {
                _timestampWindow = window;
            }
        }
    }

    /// <summary>
    /// Dimensions of the default screen in pixels, or 0 while no display is open.
    /// </summary>
    public int DisplayWidth => _display == IntPtr.Zero ? 0 : XDisplayWidth(_display, _screen);
    public int DisplayHeight => _display == IntPtr.Zero ? 0 : XDisplayHeight(_display, _screen);

    /// <summary>
    /// The returned cursor belongs to the caller and is released with FreeCursor while the display
    /// is still open.
    /// </summary>
    public nint CreateCrosshairCursor()
    {
        if (_display == IntPtr.Zero)
            return IntPtr.Zero;

        return XCreateFontCursor(_display, XC_crosshair);
    }

    public void FreeCursor(nint cursor)
    {
        if (_display == IntPtr.Zero || cursor == IntPtr.Zero)
            return;

        XFreeCursor(_display, cursor);
    }

    /// <summary>
    /// Actively grabs the pointer for a pick gesture. With owner_events 0, every button press and
    /// release is reported to grabWindow whichever window is under the pointer, and the given
    /// cursor is shown during the grab. Returns true only on GrabSuccess; UngrabPointer ends the
    /// grab.
    /// </summary>
    public bool GrabPointerForPick(nint grabWindow, nint cursor)
    {
        if (_display == IntPtr.Zero || grabWindow == IntPtr.Zero)
            return false;

        const uint mask = (uint)(ButtonPressMask | ButtonReleaseMask);
        var status = XGrabPointer(
            _display, grabWindow,
            0,
            mask,
            GrabModeAsync,
            GrabModeAsync,
            (nint)None,
            cursor,
            (nint)CurrentTime);

        return status == GrabSuccess;
    }

    /// <summary>
    /// Keyboard counterpart of GrabPointerForPick: all key events go to grabWindow until
    /// UngrabKeyboard.
    /// </summary>
    public bool GrabKeyboard(nint grabWindow)
    {
        if (_display == IntPtr.Zero || grabWindow == IntPtr.Zero)
            return false;

        var status = XGrabKeyboard(
            _display, grabWindow,
            0,
            GrabModeAsync,
            GrabModeAsync,
            (nint)CurrentTime);

        return status == GrabSuccess;
    }

    /// <summary>
    /// Flushes so the release reaches the server at once instead of waiting for the next request.
    /// </summary>
    public void UngrabPointer()
    {
        if (_display == IntPtr.Zero)
            return;

        XUngrabPointer(_display, (nint)CurrentTime);
        XFlush(_display);
    }

    public void UngrabKeyboard()
    {
        if (_display == IntPtr.Zero)
            return;

        XUngrabKeyboard(_display, (nint)CurrentTime);
        XFlush(_display);
    }

    public nint GetInputFocus()
    {
        if (_display == IntPtr.Zero)
            return IntPtr.Zero;

        XGetInputFocus(_display, out var focus, out _);

        // PointerRoot (1) and None (0) mean no dedicated app window has focus.
        return focus > 1 ? focus : IntPtr.Zero;
    }

    /// <summary>
    /// Focus reverts to PointerRoot if the window becomes unviewable. The result only says that the
    /// request was sent; whether the server accepted it is not checked.
    /// </summary>
    public bool SetInputFocus(nint window)
    {
        if (_display == IntPtr.Zero || window == IntPtr.Zero)
            return false;

        XSetInputFocus(_display, window, RevertToPointerRoot, (nint)CurrentTime);
        XFlush(_display);
        return true;
    }

    /// <summary>
    /// Finds the topmost managed window under a point in root coordinates. It walks the stacking
    /// list from the last (top) entry down, skipping windows whose _NET_WM_PID equals this process
    /// and windows without geometry. The hit test is half-open, so a point at x = rect.X +
    /// rect.Width is outside. When only _NET_CLIENT_LIST is available, its order is used as it
    /// stands.
    /// </summary>
    public bool TryResolveManagedWindowAt(int rootX, int rootY, out X11WindowInfo info)
    {
        info = default;
        if (_display == IntPtr.Zero)
            return false;

        var stacking = ReadWindowList(_atomNetClientListStacking);
        if (stacking.Count == 0)
            stacking = ReadWindowList(_atomNetClientList);

        var ownPid = Environment.ProcessId;

        for (var i = stacking.Count - 1; i >= 0; i--)
        {
            var h = stacking[i];
            var pid = ReadCardinal(h, _atomNetWmPid);
            if (pid == ownPid || !GetGeometry(h, out var rect))
                continue;

            if (rootX < rect.X || rootX >= rect.X + rect.Width ||
                rootY < rect.Y || rootY >= rect.Y + rect.Height)
                continue;

            var title = ReadWindowTitle(h);
            var (cls, instance) = ReadWmClass(h);
            info = new X11WindowInfo(h, title, cls, instance, pid);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Draws a BGRA buffer into the window at (0, 0). XCreateImage wraps the pinned buffer, using
    /// 32-bit scanline padding and the caller's stride as bytes per line, and takes the ARGB visual
    /// and depth 32 when available, otherwise the screen defaults. A new GC is created and freed on
    /// every call, and the finally block releases the GC, image and pin on every path, early
    /// returns included.
    /// </summary>
    public void PutBgraImage(nint window, byte[] bgra, int width, int height, int stride)
    {
        if (_display == IntPtr.Zero || window == IntPtr.Zero || width <= 0 || height <= 0)
            return;

        ResolveArgbVisual();

        const int ZPixmap = 2;
        var depth = _overlayDepth > 0 ? _overlayDepth : XDefaultDepth(_display, _screen);
        var visual = _argbVisual != IntPtr.Zero ? _argbVisual : XDefaultVisual(_display, _screen);
        // Pinning keeps the managed array at a fixed address for as long as Xlib holds a pointer
        // into it.
        var handle = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        nint image = IntPtr.Zero;
        nint gc = IntPtr.Zero;

        try
        {
            image = XCreateImage(
                _display,
                visual,
                (uint)depth,
                ZPixmap,
                0,
                handle.AddrOfPinnedObject(),
                (uint)width,
                (uint)height,
                32,
                stride);

            if (image == IntPtr.Zero)
                return;

            gc = XCreateGC(_display, window, IntPtr.Zero, IntPtr.Zero);
            if (gc == IntPtr.Zero)
                return;

            XPutImage(
                _display,
                window,
                gc,
                image,
                0, 0,
                0, 0,
                (uint)width,
                (uint)height);
            XFlush(_display);
        }
        finally
        {
            if (gc != IntPtr.Zero)
                XFreeGC(_display, gc);

            if (image != IntPtr.Zero)
            {
                // XDestroyImage frees image->data; clear it so our pinned GC handle
                // remains the sole owner of the BGRA buffer (prevents double free).
                XImageSetDataNull(image);
                XDestroyImage(image);
            }

            handle.Free();
        }
    }

    private static void XImageSetDataNull(nint image)
    {
        // struct _XImage { int width, height, xoffset, format; char *data; ... }
        // data is at byte offset 16 on x86_64.
        Marshal.WriteIntPtr(image, 16, IntPtr.Zero);
    }

    public int DefaultDepth => _display == IntPtr.Zero ? 0 : XDefaultDepth(_display, _screen);

    /// <summary>
    /// Selects structure and property events on another client's window, so NextEvent reports its
    /// moves, resizes, map changes, destruction and property changes. XSelectInput replaces any
    /// mask this client set earlier on that window.
    /// </summary>
    public void WatchWindow(nint window)
    {
        if (_display == IntPtr.Zero)
        {
            return;
        }

        const long SelectMask = StructureNotifyMask | PropertyChangeMask;
        XSelectInput(_display, window, (nint)SelectMask);
        XFlush(_display);
    }

    /// <summary>
    /// Blocks in XNextEvent until an event arrives, then maps it to an X11Event. Every event yields
    /// true, and unhandled types become Other; false comes only from a closed display.
    /// </summary>
    public bool NextEvent(out X11Event evt)
    {
        evt = default;
        if (_display == IntPtr.Zero)
        {
            return false;
        }

        XNextEvent(_display, out var e);

        // Timestamps are recorded in a separate pass before the kind is chosen, so KeyRelease
        // updates the time even though it is reported as Other. Motion times are read through
        // xbutton because the pointer event structs share their leading fields.
        switch (e.type)
        {
            case KeyPress or KeyRelease:
                _lastEventTime = e.xkey.time;
                break;
            case ButtonPress or ButtonRelease or MotionNotify:
                _lastEventTime = e.xbutton.time;
                break;
            case PropertyNotify:
                _lastEventTime = e.xproperty.time;
                break;
        }

        switch (e.type)
        {
            case ConfigureNotify:
                evt = new X11Event(X11EventKind.Configure, e.xconfigure.window);
                return true;

            case DestroyNotify:
                evt = new X11Event(X11EventKind.Destroyed, e.xany.window);
                return true;

            case UnmapNotify:
                evt = new X11Event(X11EventKind.Unmapped, e.xany.window);
                return true;

            case MapNotify:
                evt = new X11Event(X11EventKind.Mapped, e.xany.window);
                return true;

            case PropertyNotify:
                evt = new X11Event(X11EventKind.PropertyChanged, e.xany.window);
                return true;

            case Expose:
                evt = new X11Event(X11EventKind.Expose, e.xany.window);
                return true;

            case ButtonPress:
                evt = new X11Event(
                    X11EventKind.ButtonPress,
                    e.xbutton.window,
                    e.xbutton.x,
                    e.xbutton.y,
                    (int)e.xbutton.button,
                    e.xbutton.x_root,
                    e.xbutton.y_root);
                return true;

            case ButtonRelease:
                evt = new X11Event(
                    X11EventKind.ButtonRelease,
                    e.xbutton.window,
                    e.xbutton.x,
                    e.xbutton.y,
                    (int)e.xbutton.button,
                    e.xbutton.x_root,
                    e.xbutton.y_root);
                return true;

            case KeyPress:
                evt = DecodeKeyPress(ref e);
                return true;

            case MotionNotify:
            // Enter notifications are reported as pointer movement; their coordinates come through
            // xbutton by the same shared field layout, and the button is reported as 0.
            case EnterNotify:
                evt = new X11Event(
                    X11EventKind.PointerMoved,
                    e.xany.window,
                    e.xbutton.x,
                    e.xbutton.y,
                    0,
                    e.xbutton.x_root,
                    e.xbutton.y_root);
                return true;

            case LeaveNotify:
                evt = new X11Event(X11EventKind.PointerLeft, e.xany.window);
                return true;

            case FocusOut:
                evt = new X11Event(X11EventKind.FocusLost, e.xany.window);
                return true;

            case MappingNotify:
                // Refreshing Xlib's keymap cache keeps later XLookupString calls in DecodeKeyPress
                // in step with the new mapping.
                XRefreshKeyboardMapping(ref e);
                evt = new X11Event(X11EventKind.MappingChanged, e.xany.window);
                return true;

            default:
                evt = new X11Event(X11EventKind.Other, e.xany.window);
                return true;
        }
    }

    /// <summary>
    /// Turns a key press into its keysym and up to 16 bytes of text with XLookupString. Control
    /// bytes below 32 and DEL are dropped, and each remaining byte becomes the char with the same
    /// value, so bytes 128-255 map as Latin-1. Example: Return yields byte 13, which is dropped,
    /// leaving text null while the keysym is still reported.
    /// </summary>
    private X11Event DecodeKeyPress(ref XEvent raw)
    {
        var buf = new byte[16];
        var len = XLookupString(ref raw, buf, buf.Length, out var keysym, IntPtr.Zero);

        string? text = null;
        if (len > 0)
        {
            var sb = new StringBuilder(len);
            for (var i = 0; i < len; i++)
            {
                var c = buf[i];
                if (c >= 32 && c != 127)
                {
                    sb.Append((char)c);
                }
            }

            if (sb.Length > 0)
            {
                text = sb.ToString();
            }
        }

        return new X11Event(
            X11EventKind.KeyPress,
            raw.xkey.window,
            KeySym: keysym.ToInt64(),
            KeyText: text);
    }

    /// <summary>
    /// Number of events already available; XPending may flush and read from the connection but does
    /// not wait for new events.
    /// </summary>
    public int PendingEvents() => _display == IntPtr.Zero ? 0 : XPending(_display);

    public void Flush()
    {
        if (_display != IntPtr.Zero)
        {
            XFlush(_display);
        }
    }

    /// <summary>
    /// Atom id for _NET_WM_PID on the current connection, 0 before the first OpenDisplay.
    /// </summary>
    public long AtomNetWmPid => _atomNetWmPid;

    /// <summary>
    /// Dispose runs CloseDisplay only once, though CloseDisplay itself can still be called
    /// directly.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CloseDisplay();
    }

    /// <summary>
    /// Best-effort close of the underlying X11 Display. Safe to call
    /// multiple times.
    /// </summary>
    public void CloseDisplay()
    {
        // After an I/O error, on this or any other instance, no Xlib call is made on the
        // connection and the handle is simply dropped. Otherwise the ARGB colormap is freed before
        // the connection closes, and any exception is swallowed.
        if (_display != IntPtr.Zero)
        {
            if (!ServerConnectionLost)
            {
                try
                {
                    if (_argbColormap != IntPtr.Zero)
                        XFreeColormap(_display, _argbColormap);
                    XCloseDisplay(_display);
                }
                catch
                {
                }
            }

            // Per-connection handles and caches are reset so a later OpenDisplay starts fresh: the
            // ARGB visual is looked up again, and the timestamp window and stack snapshot are
            // rebuilt on the new connection.
            _display = IntPtr.Zero;
            _rootWindow = IntPtr.Zero;
            _argbColormap = IntPtr.Zero;
            _argbVisual = IntPtr.Zero;
            _argbResolved = false;
            _currentDesktopValue = -1;
            _currentDesktopExpires = 0;
            _stackSnapshot.Clear();
            _stackSnapshotExpires = 0;
            _timestampWindow = IntPtr.Zero;
        }
    }
}
