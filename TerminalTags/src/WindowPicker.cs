/*
 * Lets the user choose another application's top-level window by clicking it. Pick shows a faint,
 * topmost overlay across the virtual screen. On a click, the overlay closes itself, finds the
 * window under the cursor, climbs to that window's root and passes the handle to onPicked. Escape,
 * any other close, a point with no window, or a window of this process all end in onCancelled
 * instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace TerminalTags
{
    public static class WindowPicker
    {
        private const uint GA_ROOT = 2;

        public static void Pick(Action<nint> onPicked, Action? onCancelled = null)
        {
            new OverlayWindow(onPicked, onCancelled).Show();
        }

        private class OverlayWindow : Window
        {
            private readonly Action<nint> _onPicked;
            private readonly Action? _onCancelled;
            /// <summary>
            /// Marks that the outcome is already decided. The Closed handler runs on every close,
            /// so this flag stops it from reporting a cancel after a click was handled.
            /// </summary>
            private bool _resolved;

            public OverlayWindow(Action<nint> onPicked, Action? onCancelled)
            {
                _onPicked = onPicked;
                _onCancelled = onCancelled;

                WindowStyle = WindowStyle.None;
                AllowsTransparency = true;
                // Alpha 25 keeps the overlay almost invisible while still taking the hit test. A
                // fully transparent layered window would let clicks pass straight through to the
                // window below.
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(25, 0, 0, 0));
                Topmost = true;
                ShowInTaskbar = false;
                Cursor = System.Windows.Input.Cursors.Cross;

                // Spanning the whole virtual screen, across every monitor, lets a click be taken
                // anywhere.
                Left = System.Windows.SystemParameters.VirtualScreenLeft;
                Top = System.Windows.SystemParameters.VirtualScreenTop;
                Width = System.Windows.SystemParameters.VirtualScreenWidth;
                Height = System.Windows.SystemParameters.VirtualScreenHeight;

                var label = new System.Windows.Controls.TextBlock
                {
                    Text = "Click a window to tag it  ·  Esc to cancel",
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 16,
                    FontWeight = FontWeights.Medium,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    Margin = new Thickness(0, 40, 0, 0)
                };

                var border = new System.Windows.Controls.Border
                {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(230, 25, 25, 30)),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(24, 10, 24, 10),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 30, 0, 0),
                    Child = label
                };

                Content = border;

                KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape) Close();
                };

                Closed += (s, e) =>
                {
                    if (_resolved) return;
                    _resolved = true;
                    _onCancelled?.Invoke();
                };

                MouseLeftButtonDown += (s, e) =>
                {
                    var pt = new POINT();
                    GetCursorPos(out pt);
                    // _resolved is set before Close so the Closed handler skips its cancel.
                    // Closing first also takes the overlay away, so WindowFromPoint finds the
                    // window beneath it.
                    _resolved = true;
                    Close();

                    var raw = WindowFromPoint(pt);
                    if (raw == nint.Zero) { _onCancelled?.Invoke(); return; }

                    // GA_ROOT climbs from a clicked child control to its top-level window. If that
                    // lookup returns zero, the raw handle is kept.
                    var hwnd = GetAncestor(raw, GA_ROOT);
                    if (hwnd != nint.Zero) raw = hwnd;

                    GetWindowThreadProcessId(raw, out var pid);
                    // A click on one of this process's own windows counts as a cancel, so the app
                    // never picks itself.
                    if (pid == Environment.ProcessId) { _onCancelled?.Invoke(); return; }

                    _onPicked(raw);
                };
            }
        }

        [DllImport("user32.dll")] private static extern nint WindowFromPoint(POINT point);
        [DllImport("user32.dll")] private static extern nint GetAncestor(nint hwnd, uint gaFlags);
        [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT lpPoint);
        [DllImport("user32.dll")] private static extern int GetWindowThreadProcessId(nint hWnd, out int processId);
        public struct POINT { public int X; public int Y; }
    }
}
