/*
 * Brings a window, given by its native handle, to the foreground through user32 calls. It also
 * parses six-digit hex colour strings into WPF colours, using a fixed fallback colour.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace TerminalTags
{
    public static class WindowActivation
    {
        private const int SW_RESTORE = 9;

        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);

        public static void Focus(nint hwnd)
        {
            // A zero handle is ignored. A minimised window is restored with SW_RESTORE before it
            // is brought forward.
            if (hwnd == nint.Zero) return;
            if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
            SetForegroundWindow(hwnd);
        }

        public static System.Windows.Media.Color ParseColorHex(string hex, byte alpha = 242)
        {
            try
            {
                // A leading '#' is optional. Any length other than six, a non-hex digit, or a null
                // string (whose exception is swallowed by the empty catch) ends at the fallback
                // colour. For example, "#FF8000" gives ARGB (242, 255, 128, 0).
                if (hex.StartsWith("#")) hex = hex[1..];
                if (hex.Length == 6)
                {
                    byte r = Convert.ToByte(hex[..2], 16);
                    byte g = Convert.ToByte(hex[2..4], 16);
                    byte b = Convert.ToByte(hex[4..], 16);
                    return System.Windows.Media.Color.FromArgb(alpha, r, g, b);
                }
            }
            catch { }
            return System.Windows.Media.Color.FromArgb(alpha, 59, 155, 230);
        }
    }
}
